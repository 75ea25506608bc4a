using System;
using System.Text.RegularExpressions;
using System.Linq;
using System.Reflection.Metadata;
using AssemblyUpdater.Extensions;

namespace AssemblyUpdater.Core
{
    internal class AssemblyUpdaterUtils
    {
        internal static bool IsTargetFrameworkValidOnCurrentOS(MetadataReader assembly)
        {
            // Windows can resolve every framework folder, so any target is accepted there.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return true;
            }
            if (assembly.CustomAttributes.Count == 0)
            {
                return true;
            }

            return !assembly.CustomAttributes.Any(
                attr => TargetsWindowsSpecificFramework(assembly, attr));
        }

        private static bool TargetsWindowsSpecificFramework(MetadataReader reader, CustomAttributeHandle attrHandle)
        {
            var attr = reader.GetCustomAttribute(attrHandle);
            var attrName = attr.FullTypeName(reader);

            if (attrName != "System.Runtime.Versioning.TargetFrameworkAttribute")
            {
                return false;
            }

            var attrValueReader = reader.GetBlobReader(attr.Value);

            // The check below needs the full string value and not only what is "consumed" by the BlobReader.ReadString. (The underyling value is not serialized structure)
            // Setting the pointer to the first entry of the attribute to overcome this situation.
            attrValueReader.ReadInt16();
            var attrValue = attrValueReader.ReadSerializedString();

            return TargetsNetCoreOrPcl(attrValue);
        }

        private static bool TargetsNetCoreOrPcl(string targetFrameworkString)
        {
            // Portable and .NETCore targets are treated as needing Windows-only reference folders.
            var netCorePattern = new Regex(@"\.NETCore|\.NETPortable");
            return netCorePattern.IsMatch(targetFrameworkString);
        }
    }
}
