/*
 * Console entry point that converts every old-format profile below the lib directory of the
 * DIRPATH argument. Main checks the arguments, the constructor resolves the library path, and
 * Start gathers a ProfileConverter for each qualifying profile directory and runs each conversion.
 * Only after all of them succeed does it commit them, which deletes the old table files, and then
 * it removes fmc.lst. If any conversion throws, every converter is rolled back and the exception
 * reaches Main, which prints it and returns 1.
 */
namespace Agilent.B1500.Library.MigrationV3
{
    using System;
    using System.IO;
    using System.Collections.Generic;

    class Migration
    {
        private readonly string libPath;
        
        private Migration( ArgumentList argList )
        {
            // GetDirPath throws ArgumentException when DIRPATH has no value, and that propagates
            // out of the constructor to the catch in Main.
            this.libPath = Path.Combine(GetDirPath(argList), Traits.A_02_xx.LibDirectory);
        }

        private void Start()
        {
            // A missing lib directory, like finding no convertible profiles below, ends quietly,
            // so Main returns 0, as the help text describes for databases of other formats.
            if ( !Directory.Exists(libPath) )
            {
                return;
            }
            
            List<ProfileConverter> converters = CollectProfiles(libPath);
            int numProfiles = converters.Count;
            if ( numProfiles == 0 )
            {
                return;
            }

            Console.WriteLine("");
            Console.WriteLine("Migrating over to A.03.11 ...");
            Console.WriteLine("Number of Profiles: {0}", numProfiles);
            Console.Write("Migrating Profiles...");

            try
            {
                int count = 0;
                foreach ( ProfileConverter converter in converters )
                {
                    converter.Start();
                    // Each write backs up five characters and rewrites the percentage, e.g. after
                    // 3 of 4 profiles it shows 75.0%.
                    Console.Write("\b\b\b\b\b{0,4:##0.0%}",  (float)(++count)/numProfiles );
                }
                Console.Write("\b\b\b\b\b");
                Console.WriteLine(" done.");
            }
            catch
            {
                Console.WriteLine(" failed.");
                // Rollback is called on every converter, including ones never started. Those have
                // no new files, because Test required their absence, so nothing is deleted for
                // them.
                foreach ( ProfileConverter converter in converters )
                {
                    converter.Rollback();
                }
                throw;
            }

            // Commit runs outside the try, so old files are deleted only once every profile has
            // converted. An exception here goes straight to Main without any rollback.
            foreach ( ProfileConverter converter in converters )
            {
                converter.Commit();
            }
            
            {
                string fmcLst = Path.Combine(libPath, Traits.A_02_xx.FmcLst);
                if ( File.Exists(fmcLst) )
                {
                    File.Delete(fmcLst);
                }
            }
        }

        private static List<ProfileConverter> CollectProfiles( string libPath )
        {
            List<ProfileConverter> converters = new List<ProfileConverter>();
            
            string[] paths = {
                Path.Combine(libPath, Traits.A_02_xx.MachineProfile),
                Path.Combine(libPath, Traits.A_02_xx.CommonProfile),
                Path.Combine(libPath, Traits.A_02_xx.PrivateProfile),
            };
            
            // All three profile directories are mandatory, and a missing one throws
            // InvalidOperationException before any converter is made.
            AssertDirectoryExistence( paths );
            foreach ( string dir in paths )
            {
                foreach ( string profPath in Directory.GetDirectories(dir) )
                {
                    ProfileConverter converter = ProfileConverter.CreateConverter(profPath);
                    // Subdirectories that lack the old table files or already hold the new files
                    // are skipped, so running again after a complete migration finds nothing to
                    // do.
                    if ( converter != null ) converters.Add(converter);
                }
            }
            return converters;
        }

        private static string GetDirPath( ArgumentList args )
        {
            string dirPath = args.GetArgValue(opDIRPATH).Trim();
            if ( dirPath == string.Empty )
            {   
                throw new ArgumentException("No arg for DIRPATH");
            }

            // Relative paths resolve against the current working directory.
            return Path.GetFullPath(dirPath);
        }

        private static void AssertDirectoryExistence( string[] paths )
        {
            foreach ( string path in paths )
            {
                if ( !Directory.Exists(path) )
                {
                    throw new System.InvalidOperationException(
                        string.Format( "One of mandatory directories, {0}, does not exist.", path)
                    );
                }
            }
        }

        private static int Main( string[] args )
        {
            ArgumentList argList = new ArgumentList(args);

            // && binds tighter than ||, so help goes to standard error with exit 1 only when
            // neither DIRPATH nor ? is given. When both appear, the next check prints help and
            // exits 0 without migrating. Other options such as /F are never looked up.
            if (args.Length == 0 || !argList.Contains(opDIRPATH) && !argList.Contains(opHelp) )
            {
				PrintHelp(Console.Error);
                return 1;
            }

            if ( argList.Contains(opHelp) )
            {
				PrintHelp(Console.Out);
                return 0;
            }

            try
            {
                Migration migration = new Migration(argList);
                migration.Start();
                return 0;
            }
            catch ( Exception ex )
            {
                Console.Error.WriteLine(ex);
            }
            return 1;
        }

		private static void PrintHelp(TextWriter writer)
		{
			writer.Write( @"

LibMigrV3:
   This tool converts EasyEXPERT database for A.02.xx, A.03.00 and A.03.10 
   into that for A.03.11.

USAGE:

   LibMigrV3.exe /DIRPATH:PATH [/F]

      Convert a database specified by PATH into a database for A.03.11.
      
      If a database specified is not for A.02.xx, A.03.00 or A.03.10, 
      this program does nothing and exits with status 0.
   
      OPTIONS:
         /F: Ignored. This option exists for compatibility with LibMigr.exe.
   

   LibMigrV3.exe /?
      Display this. 

   
   Exit status is 0 if OK, 1 if serious trouble.

(c) Copyright 2008 Agilent Technologies

");
		}

        /// <summary>
        /// Key names that ArgumentList matches without their leading '/' or '-' and without regard
        /// to case.
        /// </summary>
        private static readonly string opDIRPATH = "DIRPATH";
		private static readonly string opHelp = "?";
		
        private class Traits
        {
            public class A_02_xx
            {
                public const string LibDirectory   = "lib";
                public const string MachineProfile = "$273d30b6";
                public const string CommonProfile  = "$cb88809e";
                public const string PrivateProfile = "$e6eb195e";
                public const string FmcLst         = "fmc.lst";
            }
        }
    }
}
