/*
 * Maps a pair of CLR types to the IL conversion opcodes that turn a value of the source type on
 * the evaluation stack into the target type. Conversion wraps an ordered opcode sequence and
 * converts implicitly from one opcode or an array of them, which keeps the table entries short.
 * The static table is keyed by target type first and source type second. MapConversion returns an
 * empty sequence for identical types, looks the pair up in the table, and throws for any pair the
 * table lacks.
 */
using Mono.Cecil.Cil;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AssemblyUpdater.Steps
{
    internal class IntegralTypeConversions
    {
        /// <summary>
        /// An ordered sequence of opcodes that is emitted as given, first to last.
        /// </summary>
        internal class Conversion
        {
            /// <summary>
            /// Stores the given array as the sequence.
            /// </summary>
            public Conversion(params OpCode[] opcodes)
            {
                OpCodes = opcodes;
            }

            /// <summary>
            /// Lets a table entry be written as a bare opcode, such as OpCodes.Conv_I8, instead of
            /// a constructor call.
            /// </summary>
            public static implicit operator Conversion(OpCode opcode)
            {
                return new Conversion(new[] { opcode });
            }

            /// <summary>
            /// Used by the entries that need two steps, such as an unsigned integer going to a
            /// floating-point type.
            /// </summary>
            public static implicit operator Conversion(OpCode[] opcodes)
            {
                return new Conversion(opcodes);
            }

            /// <summary>
            /// Set only by the constructor.
            /// </summary>
            public IEnumerable<OpCode> OpCodes { get; private set; }

            /// <summary>
            /// One shared empty instance, used where the value already has the right form on the
            /// stack, such as a byte, which the IL evaluation stack already holds as a 32-bit
            /// integer.
            /// </summary>
            public static Conversion NotRequired = new Conversion(new OpCode[0]);
        }

        /// <summary>
        /// Outer key is the target type and inner key is the source type. For example, converting
        /// int to long reads conversions[typeof(long)][typeof(int)] and yields Conv_I8. Only the
        /// listed pairs are supported, so long to int is absent and throws. For uint or ulong to
        /// float or double, Conv_R_Un first converts the value to floating point as unsigned, and
        /// Conv_R4 or Conv_R8 then fixes the final width.
        /// </summary>
        static IDictionary<Type, IDictionary<Type, Conversion>> conversions = new Dictionary<Type, IDictionary<Type, Conversion>>
            {
                {
                    typeof(sbyte),
                    new Dictionary<Type, Conversion> {{ typeof(byte), OpCodes.Conv_I1 }}
                },
                {
                    typeof(short),
                    new Dictionary<Type, Conversion>
                    {
                        {typeof(sbyte), Conversion.NotRequired},
                        {typeof(byte), Conversion.NotRequired}
                    }
                },
                {
                    typeof(int),
                    new Dictionary<Type, Conversion>
                    {
                        {typeof(sbyte), Conversion.NotRequired},
                        {typeof(short), Conversion.NotRequired},
                        {typeof(byte), Conversion.NotRequired},
                        {typeof(ushort), Conversion.NotRequired}
                    }
                },
                {
                    typeof(long),
                    new Dictionary<Type, Conversion>
                    {
                        {typeof(sbyte), OpCodes.Conv_I8},
                        {typeof(short), OpCodes.Conv_I8},
                        {typeof(int), OpCodes.Conv_I8},
                        {typeof(byte), OpCodes.Conv_U8},
                        {typeof(ushort), OpCodes.Conv_U8},
                        {typeof(uint), OpCodes.Conv_U8}
                    }
                },
                {
                    typeof(float),
                    new Dictionary<Type, Conversion>
                    {
                        {typeof(sbyte), OpCodes.Conv_R4},
                        {typeof(short), OpCodes.Conv_R4},
                        {typeof(int), OpCodes.Conv_R4},
                        {typeof(long), OpCodes.Conv_R4},
                        {typeof(byte), OpCodes.Conv_R4},
                        {typeof(ushort), OpCodes.Conv_R4},
                        {typeof(uint), new []{OpCodes.Conv_R_Un, OpCodes.Conv_R4 }},
                        {typeof(ulong), new []{OpCodes.Conv_R_Un, OpCodes.Conv_R4 }}
                    }
                },
                {
                    typeof(double),
                    new Dictionary<Type, Conversion>
                    {
                        {typeof(sbyte), OpCodes.Conv_R8},
                        {typeof(short), OpCodes.Conv_R8},
                        {typeof(int), OpCodes.Conv_R8},
                        {typeof(long), OpCodes.Conv_R8},
                        {typeof(byte), OpCodes.Conv_R8},
                        {typeof(ushort), OpCodes.Conv_R8},
                        {typeof(uint), new []{OpCodes.Conv_R_Un, OpCodes.Conv_R8 }},
                        {typeof(ulong), new []{OpCodes.Conv_R_Un, OpCodes.Conv_R8 }}
                    }
                },
                {
                    typeof(byte),
                    new Dictionary<Type, Conversion> {{ typeof(sbyte), OpCodes.Conv_U1 }}
                },
                {
                    typeof(ushort),
                    new Dictionary<Type, Conversion>
                    {
                        {typeof(sbyte), OpCodes.Conv_U2},
                        {typeof(byte), Conversion.NotRequired}
                    }
                },
                {
                    typeof(uint),
                    new Dictionary<Type, Conversion>
                    {
                        {typeof(sbyte), Conversion.NotRequired},
                        {typeof(short), Conversion.NotRequired},
                        {typeof(byte), Conversion.NotRequired},
                        {typeof(ushort), Conversion.NotRequired}
                    }
                },
                {
                    typeof(ulong),
                    new Dictionary<Type, Conversion>
                    {
                        {typeof(sbyte), OpCodes.Conv_I8},
                        {typeof(short), OpCodes.Conv_I8},
                        {typeof(int), OpCodes.Conv_I8},
                        {typeof(byte), OpCodes.Conv_U8},
                        {typeof(ushort), OpCodes.Conv_U8},
                        {typeof(uint), OpCodes.Conv_U8}
                    }
                },
            };

        /// <summary>
        /// Returns an empty sequence when both types are equal or no instruction is needed. Throws
        /// InvalidOperationException for any pair the table lacks.
        /// </summary>
        public static IEnumerable<OpCode> MapConversion(Type from, Type to)
        {
            // The table has no entry pairing a type with itself, so without this check int to int
            // would throw.
            if (from == to)
                return Conversion.NotRequired.OpCodes;

            // The checks follow the table's layout: the target type first, then the source type
            // inside that entry.
            if (!conversions.ContainsKey(to) || !conversions[to].ContainsKey(from))
                throw new InvalidOperationException(string.Format("No valid conversion available from type {0} to {1}",
                    from.Name, to.Name));

            // Returns the sequence stored in the table entry itself, so callers should only read
            // it.
            return conversions[to][from].OpCodes;
        }
    }
}
