/*
 * Exit codes: Success is 0, successful outcomes run from 9 to 11, and errors run from 129 to 131.
 * Any code of 128 or more counts as an error when Main maps codes for POSIX mode.
 */
namespace AssemblyUpdater.Application
{
	// https://tldp.org/LDP/abs/html/exitcodes.html
	public struct ReturnValues
	{
		public const byte Success = 0;
		public const byte FirstSuccessStatus = Success + 8;
		public const byte UpToDate = FirstSuccessStatus +1 ;
		public const byte ContainsUpdaterConfigurations = UpToDate + 1;
		public const byte UpdatesApplied = ContainsUpdaterConfigurations + 1;

		public const byte FirstErrorStatus = 128;
		public const byte InvalidCommandLine = FirstErrorStatus + 1;
		public const byte OperationCancelled = InvalidCommandLine + 1;
		public const byte InternalError = OperationCancelled + 1;
	}
}
