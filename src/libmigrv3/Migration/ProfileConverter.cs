/*
 * Converts one profile directory from old table files to a new profile database plus a permission
 * file, using a two-phase protocol the caller drives. Start builds the database by running the
 * external DumpDbTable.exe twice, once with --mod and once with --dep. It inserts each line of the
 * tool's standard output as a row inside a single transaction. Commit then deletes the old files,
 * while Rollback deletes the new ones instead and leaves the old data in place. CreateConverter
 * hands out a converter only when Test finds the directory still in the old state.
 */
namespace Agilent.B1500.Library.MigrationV3
{
    using System;
    using System.IO;
    using System.Diagnostics;
    using System.Reflection;
    using Agilent.B1500.Library.Schema;

    public class ProfileConverter
    {
        public class DumpDbTable
        {
            public const string Directory  = "./DumpDbTable";
            public const string Executable = "DumpDbTable.exe";
        }
        
        public class DbV2Profile
        {
            public static readonly string ModFile = "mod.tbl";
            public static readonly string DepFile = "dep.tbl";
            public static readonly string RelFile = "rel.tbl";
            public static readonly string OpeLogFile = "ope.log";
        }
        
        public class DbV3Profile
        {
            public static readonly string ProfileDb = "profile.db";
            public static readonly string PermissionFile = "permission";
        }

        private readonly string profPath;
        private readonly string profDbPath;
        private readonly string permissionPath;

        /// <summary>
        /// Absolute path of the dump tool, in a DumpDbTable subfolder beside the executing
        /// assembly, resolved once for all instances.
        /// </summary>
        private static readonly string DumpDbTableExe;

        static ProfileConverter()
        {
            DumpDbTableExe 
                = Path.GetFullPath( 
                    Path.Combine(
                        Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location ),
                        Path.Combine(DumpDbTable.Directory,DumpDbTable.Executable)
                    )
                );
        }
        
        public ProfileConverter( string profPath )
        {
            this.profPath       = profPath;
            this.profDbPath     = Path.Combine(profPath, DbV3Profile.ProfileDb);
            this.permissionPath = Path.Combine(profPath, DbV3Profile.PermissionFile);
        }

        public string ProfilePath
        {
            get { return profPath; }
        }
        
        /// <summary>
        /// The empty permission file is written only after the database transaction has committed.
        /// Test treats its presence, like that of profile.db, as a sign the profile is already
        /// converted.
        /// </summary>
        public void Start()
        {
            // Both checks keep Start from overwriting an existing conversion. CreateConverter
            // already ensures neither file exists, so these only fire for converters built
            // directly through the constructor.
            if ( File.Exists(profDbPath) )
            {
                throw new System.InvalidOperationException(
                    string.Format( "'{0}' already exists.", profDbPath )
                );
            }
            if ( File.Exists(permissionPath) )
            {
                throw new System.InvalidOperationException(
                    string.Format( "'{0}' already exists.", permissionPath )
                );
            }

            // Tables are created before the transaction begins, so a failed row conversion rolls
            // back only the inserts. The created tables remain until Rollback deletes the database
            // file.
            using ( DbCommandExecutor executor = DbCommandExecutor.CreateNew(profDbPath) )
            {
                // create tables
                executor.ExecuteNonQuery(TableSchema.ModuleTables);

                // Module and dependency rows share one transaction, so either both tables are
                // filled or neither is.
                IDbTransaction transaction = executor.BeginTransaction();
                try 
                {
                    ConvertModuleTable(executor);
                    ConvertDependencyTable(executor);
                    transaction.Commit();
                }
                catch 
                {
                    transaction.Rollback();
                    throw;
                }
            }
            
            // create permission file
            using ( new StreamWriter(permissionPath) )
            {
              // do nothing
            }
        }
        
        public void Commit()
        {
            // The three table files are deleted without a check, because Test required them to
            // exist. ope.log is optional and is checked first.
            File.Delete( Path.Combine(profPath,DbV2Profile.ModFile) );
            File.Delete( Path.Combine(profPath,DbV2Profile.DepFile) );
            File.Delete( Path.Combine(profPath,DbV2Profile.RelFile) );
            
            string opeLog = Path.Combine(profPath,DbV2Profile.OpeLogFile);
            if ( File.Exists(opeLog) )
            {
                File.Delete(opeLog);
            }
        }

        public void Rollback()
        {
            // Only the files this converter creates are removed, and the old table files are never
            // touched here.
            if ( File.Exists(profDbPath) )
            {
                File.Delete(profDbPath);
            }
            if ( File.Exists(permissionPath) )
            {
                File.Delete(permissionPath);
            }
        }

        private static string EscapeSqlText( string text )
        {
            // Doubling single quotes keeps a value inside its SQL string literal, e.g. it's
            // becomes 'it''s'.
            return text.Replace("'", "''");
        }

        private void ConvertModuleTable( DbCommandExecutor executor )
        {
            Process proc = CreateDumpModuleTableProcess();
            proc.Start();
            try
            {
                StreamReader reader = proc.StandardOutput;
                char[] sep = {':'};

                string readLine = null;
                while ( (readLine = reader.ReadLine()) != null )
                {
                    // Each output line holds colon-separated fields: 0 is the guid, 1 the class, 2
                    // the properties and 5 the path. Fields 3 and 4 are ignored and md5sum is left
                    // empty. A line with fewer than six fields throws IndexOutOfRangeException,
                    // which rolls the transaction back.
                    string[] values = readLine.Split(sep);
                    // The properties field goes into the statement verbatim, without quotes or
                    // escaping, unlike the other text fields.
                    string[] expandedValues = { EscapeSqlText(values[0]),EscapeSqlText(values[1]),values[2],EscapeSqlText(values[5]),string.Empty };
                    string statement = string.Format(
                        "INSERT INTO modules(guid,class,properties,path,md5sum) VALUES('{0}','{1}',{2},'{3}','{4}');",
                        expandedValues
                    );
                    executor.ExecuteNonQuery( statement );
                }

                // Standard output is read to its end before waiting, so the tool cannot block on a
                // full pipe. A nonzero exit code still fails the conversion even if every row was
                // inserted.
                proc.WaitForExit();
                if ( proc.ExitCode != 0 )
                {
                    throw new InvalidOperationException(
                        string.Format("'DumpDbTable.exe --mod {0}' finished abnormally.", profPath)
                    );
                }
            }
            finally
            {
                // Close runs on every path, releasing the process resources even when an insert
                // throws.
                proc.Close();
            }
        }

        private void ConvertDependencyTable( DbCommandExecutor executor )
        {
            Process proc = CreateDumpDependencyTableProcess();
            proc.Start();
            try
            {
                StreamReader reader = proc.StandardOutput;
                char[] sep = {':'};

                string readLine = null;
                while ( (readLine = reader.ReadLine()) != null )
                {
                    // Field 0 is the parent and field 1 the child, and further fields are ignored.
                    // A line without ':' throws IndexOutOfRangeException and rolls the transaction
                    // back.
                    string[] field = readLine.Split(sep);
                    string statement = string.Format(
                        "INSERT INTO dependencies(parent,child) VALUES('{0}','{1}');",
                        EscapeSqlText(field[0]),EscapeSqlText(field[1])
                    );
                    executor.ExecuteNonQuery( statement );
                }

                proc.WaitForExit();
                if ( proc.ExitCode != 0 )
                {
                    throw new InvalidOperationException(
                        string.Format("'DumpDbTable.exe --dep {0}' finished abnormally.", profPath)
                    );
                }
            }
            finally
            {
                proc.Close();
            }
        }

        private Process CreateDumpModuleTableProcess()
        {
            Process proc = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo(DumpDbTableExe);
            
            // Redirecting standard output requires UseShellExecute to be false.
            startInfo.UseShellExecute        = false;
            startInfo.RedirectStandardOutput = true;
            // The profile path is quoted so a path containing spaces reaches the tool as one
            // argument.
            startInfo.Arguments = string.Format(" --mod \"{0}\" ", profPath);
            proc.StartInfo = startInfo;
            
            return proc;
        }

        private Process CreateDumpDependencyTableProcess()
        {
            Process proc = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo(DumpDbTableExe);
            
            startInfo.UseShellExecute        = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.Arguments = string.Format(" --dep \"{0}\" ", profPath);
            proc.StartInfo = startInfo;
            
            return proc;
        }

        public static ProfileConverter CreateConverter( string profPath )
        {
            // Returns null instead of throwing, and CollectProfiles drops such directories.
            if ( !Test(profPath) ) return null;
            return new ProfileConverter(profPath);
        }
        
        private static bool Test( string profPath )
        {
            // True only when mod.tbl, dep.tbl and rel.tbl all exist and neither profile.db nor
            // permission does, meaning the profile is in the old format and not yet converted.
            return
                File.Exists( Path.Combine(profPath,DbV2Profile.ModFile) ) &&
                File.Exists( Path.Combine(profPath,DbV2Profile.DepFile) ) &&
                File.Exists( Path.Combine(profPath,DbV2Profile.RelFile) ) &&
                !File.Exists( Path.Combine(profPath,DbV3Profile.ProfileDb) ) &&
                !File.Exists( Path.Combine(profPath,DbV3Profile.PermissionFile) );
        }
    }
}
