/*
 * Derives the installation, operations and journal directories from one state directory, builds
 * the installation gate over the first two, and opens the connection journal with UTC as its time
 * zone. Before the journal writer file is opened, all three directories are created; on
 * non-Windows systems they are created owner-only and the file owner read/write.
 */
using App.Strings;
using BriviRa.Audit;
using BriviRa.Installation;

namespace Gateway
{
	internal sealed class StateLayout
	{
		/// <summary>
		/// Owner read, write and execute only (0700), passed to Directory.CreateDirectory when it
		/// creates a missing directory.
		/// </summary>
		private const UnixFileMode PrivateDirectoryMode=UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute;
		private readonly string installationDirectory;
		private readonly string operationsDirectory;
		private readonly string journalDirectory;
		private readonly Action validateKeys;
		public StateLayout(string stateDirectory,Action validateKeys)
		{
			this.installationDirectory=Path.Combine(stateDirectory,StringTable.Text145());
			this.operationsDirectory=Path.Combine(stateDirectory,StringTable.Text146());
			this.journalDirectory=Path.Combine(stateDirectory,StringTable.Text147());
			this.validateKeys=validateKeys;
			Gate=new InstallationGate(this.installationDirectory,this.operationsDirectory);
		}
		public InstallationGate Gate{get;}
		public DailyConnectionJournal OpenJournal()
		{
			return new DailyConnectionJournal(journalDirectory,TimeZoneInfo.Utc);
		}
		public void ValidateKeys(string directory,Guid id)
		{
			// Runs the supplied key check first; the journal constructed after it is not kept.
			validateKeys();
			this.OpenJournal();
		}
		public FileStream OpenJournalWriter()
		{
			// All three directories are ensured, not only the journal one, so the whole state tree
			// exists with the same mode before the writer opens.
			EnsureDirectory(installationDirectory);
			EnsureDirectory(operationsDirectory);
			EnsureDirectory(journalDirectory);
			// OpenOrCreate keeps an existing file and starts writing at offset 0; FileShare.None
			// makes any other open of the file fail while this stream is held, and the caller owns
			// and disposes it.
			var options=new FileStreamOptions{Mode=FileMode.OpenOrCreate,Access=FileAccess.Write,Share=FileShare.None};
			if(!OperatingSystem.IsWindows())
				options.UnixCreateMode=UnixFileMode.UserRead | UnixFileMode.UserWrite;
			return new FileStream(Path.Combine(journalDirectory,StringTable.Text148()),options);
		}
		private static void EnsureDirectory(string path)
		{
			if(OperatingSystem.IsWindows())
				Directory.CreateDirectory(path);
			else
				Directory.CreateDirectory(path,PrivateDirectoryMode);
		}
	}
}
