/*
 * Runs the migration program in process through its assembly entry point, with console output
 * captured, inside a fresh temporary folder for each test. A test builds a lib folder holding the
 * three profile folders and writes old profiles as tab-separated mod.tbl and dep.tbl files plus
 * empty rel.tbl and ope.log. It then runs the program and checks the exit code, the output text
 * and the new profile.db, which it reads with direct SQLite queries. The cases cover usage text, a
 * folder with no lib, bad arguments or folders, a full migration, and a failure that must undo
 * every profile.
 */
namespace Agilent.B1500.Library.MigrationV3.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Microsoft.Data.Sqlite;
    using Xunit;

    /// <summary>Runs the program through its entry point, as a user starts it. </summary>
    public class MigrationTests : IDisposable
    {
        /// <summary>
        /// A migration needs all three under lib; Refusals leaves out the third and expects an
        /// error naming it.
        /// </summary>
        private static readonly string[] ProfileFolders = { "$273d30b6", "$cb88809e", "$e6eb195e" };
        private static readonly string[] OldFiles = { "dep.tbl", "mod.tbl", "ope.log", "rel.tbl" };

        /// <summary>
        /// A random name under the temp path gives each test instance its own tree, and Dispose
        /// deletes it recursively.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private string output;
        private string error;

        public MigrationTests()
        {
            Directory.CreateDirectory(this.root);
        }

        public void Dispose()
        {
            Directory.Delete(this.root, true);
        }

        [Fact]
        public void Usage()
        {
            // /? prints usage to stdout and exits 0, while no arguments prints it to stderr and
            // exits 1.
            Assert.Equal(0, Run("/?"));
            Assert.Contains("LibMigrV3.exe /DIRPATH:PATH [/F]", this.output);
            Assert.Equal(string.Empty, this.error);

            Assert.Equal(1, Run());
            Assert.Contains("LibMigrV3.exe /DIRPATH:PATH [/F]", this.error);
            Assert.Equal(string.Empty, this.output);
        }

        [Fact]
        public void NotAnOldDatabaseIsLeftAlone()
        {
            // A root without a lib folder is not an old database: the run exits 0, prints nothing
            // and creates nothing.
            Assert.Equal(0, Run("/DIRPATH:" + this.root));
            Assert.Equal(string.Empty, this.output);
            Assert.Empty(Directory.GetFileSystemEntries(this.root));
        }

        [Fact]
        public void Refusals()
        {
            // An empty value after DIRPATH: counts as no argument.
            Assert.Equal(1, Run("/DIRPATH:"));
            Assert.Contains("No arg for DIRPATH", this.error);

            Directory.CreateDirectory(Path.Combine(this.root, "lib", ProfileFolders[0]));
            Directory.CreateDirectory(Path.Combine(this.root, "lib", ProfileFolders[1]));
            Assert.Equal(1, Run("/DIRPATH:" + this.root));
            Assert.Contains(ProfileFolders[2] + ", does not exist.", this.error);
        }

        [Fact]
        public void Migrate()
        {
            // Columns are guid, class, properties, x, y and path; x and y do not show up in the
            // rows, and md5sum comes out empty. Properties are taken as SQL literals, so 1, NULL
            // and X'0A0B' are stored as an integer, a null and a blob, and O'Brien checks that the
            // quote in the class is escaped.
            string first = Profile(ProfileFolders[0], "first",
                "g1\tO'Brien\t1\tx\ty\t/mods/a\ng2\tPlain\tNULL\tx\ty\t/mods/b\n", "g1\tg2\n");
            string second = Profile(ProfileFolders[2], "second", "g3\tOther\tX'0A0B'\tx\ty\t/mods/c\n", "");
            string migrated = Profile(ProfileFolders[1], "migrated", "", "");
            // A folder that already holds profile.db counts as migrated, so its file and old
            // tables are left as they are.
            File.WriteAllText(Path.Combine(migrated, "profile.db"), "kept");
            // Written empty so that its deletion by a successful run can be checked.
            File.WriteAllText(Path.Combine(this.root, "lib", "fmc.lst"), "");

            Assert.Equal(0, Run("/F", "/DIRPATH:" + this.root));
            // The count leaves out the already migrated profile.
            Assert.Contains("Number of Profiles: 2", this.output);
            Assert.Equal(
                new[] { "g1|O'Brien|1|/mods/a|", "g2|Plain|NULL|/mods/b|", "g1>g2" }, Rows(first));
            Assert.Equal(new[] { "g3|Other|X'0A0B'|/mods/c|" }, Rows(second));
            foreach ( string profile in new[] { first, second } )
            {
                Assert.Equal(string.Empty, File.ReadAllText(Path.Combine(profile, "permission")));
                Assert.All(OldFiles, name => Assert.False(File.Exists(Path.Combine(profile, name))));
            }
            Assert.False(File.Exists(Path.Combine(this.root, "lib", "fmc.lst")));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(migrated, "profile.db")));
            Assert.True(File.Exists(Path.Combine(migrated, "mod.tbl")));
        }

        [Fact]
        public void FailedProfileRollsBackEveryProfile()
        {
            Directory.CreateDirectory(Path.Combine(this.root, "lib", ProfileFolders[1]));
            string good = Profile(ProfileFolders[0], "good", "g1\tGood\t1\tx\ty\t/mods/a\n", "");
            // Properties are inserted as SQL text, so "not valid" fails inside SQLite as an
            // unknown column.
            string bad = Profile(ProfileFolders[2], "bad", "g2\tBad\tnot valid\tx\ty\t/mods/b\n", "");

            Assert.Equal(1, Run("/DIRPATH:" + this.root));
            Assert.Contains(" failed.", this.output);
            Assert.Contains("no such column: valid", this.error);
            // Both profiles still hold exactly their four old files and no profile.db, so the good
            // profile's work was undone too.
            foreach ( string profile in new[] { good, bad } )
            {
                string[] files = Array.ConvertAll(Directory.GetFiles(profile), Path.GetFileName);
                // OldFiles is already in ordinal order, so the sorted listing can be compared to
                // it directly.
                Array.Sort(files, StringComparer.Ordinal);
                Assert.Equal(OldFiles, files);
            }
        }

        private int Run( params string[] args )
        {
            StringWriter outWriter = new StringWriter();
            StringWriter errWriter = new StringWriter();
            // Saved so the real console is restored in finally even when the entry point throws.
            TextWriter stdout = Console.Out;
            TextWriter stderr = Console.Error;
            Console.SetOut(outWriter);
            Console.SetError(errWriter);
            try
            {
                // Found through ArgumentList's assembly; the entry point takes string[] and
                // returns an int exit code.
                return (int)typeof(ArgumentList).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(stdout);
                Console.SetError(stderr);
                // Kept in fields so the assertions can read them after Run returns.
                this.output = outWriter.ToString();
                this.error  = errWriter.ToString();
            }
        }

        /// <summary>Writes an old profile in the tables' tab-separated form. </summary>
        private string Profile( string folder, string name, string mod, string dep )
        {
            // All three profile folders exist after any call, so a run does not stop on a missing
            // folder.
            foreach ( string profileFolder in ProfileFolders )
            {
                Directory.CreateDirectory(Path.Combine(this.root, "lib", profileFolder));
            }
            string path = Path.Combine(this.root, "lib", folder, name);
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, "mod.tbl"), mod);
            File.WriteAllText(Path.Combine(path, "dep.tbl"), dep);
            File.WriteAllText(Path.Combine(path, "rel.tbl"), "");
            File.WriteAllText(Path.Combine(path, "ope.log"), "");
            return path;
        }

        private static List<string> Rows( string profile )
        {
            List<string> rows = new List<string>();
            string db = Path.Combine(profile, "profile.db");
            // Pooling off releases the file on dispose, so Dispose can delete the test folder.
            using ( SqliteConnection connection = new SqliteConnection("Data Source=" + db + ";Pooling=False") )
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                // Two statements in one command; the reader moves to the dependency rows through
                // NextResult. quote() shows the stored type of properties: a bare number, NULL or
                // an X'..' blob literal.
                command.CommandText =
                    "SELECT guid||'|'||class||'|'||quote(properties)||'|'||path||'|'||md5sum FROM modules;" +
                    "SELECT parent||'>'||child FROM dependencies;";
                using ( SqliteDataReader reader = command.ExecuteReader() )
                {
                    do
                    {
                        while ( reader.Read() ) rows.Add(reader.GetString(0));
                    }
                    while ( reader.NextResult() );
                }
            }
            return rows;
        }
    }
}
