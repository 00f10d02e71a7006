/*
 * Holds command-line arguments as unique, non-empty strings and looks them up by key. A key is
 * formed by stripping leading '/' and '-' characters and everything from the first ':' on, then
 * comparing, ignoring case unless asked otherwise. GetArgValue returns the text after the first
 * ':' of the matching argument. Lookups scan the list in insertion order, so the first argument
 * whose key matches wins.
 */
namespace Agilent.B1500.Library.MigrationV3
{
    using System;
    using System.Collections.Specialized;
    
    public class ArgumentList
    {
        /// <summary>
        /// Arguments in the order added. AddArgs keeps out exact duplicates only, so "/F" and "/f"
        /// are both kept because that check is case-sensitive.
        /// </summary>
        private readonly StringCollection argList;

        public ArgumentList() : this(null)
        {
        }

        /// <summary>
        /// A null or empty array leaves the list empty, which ToString then reports as "(none)".
        /// </summary>
        public ArgumentList( string[] args )
        {
            this.argList = new StringCollection();
            AddArgs(args);
        }

        /// <summary>Add arguments here. </summary>
        /// <remarks>This does NOT add non-unique arguments.<remarks/>
        public void AddArgs( string[] args )
        {
            StringCollection argList = this.argList;
            if ( args == null || args.Length == 0 ) return;

            foreach ( string arg in args )
            {
                if ( arg == null || arg.Length == 0 ) continue;
                if ( argList.Contains(arg) )          continue;

                argList.Add(arg);
            }
        }

        public bool Contains( string argKey )
        {
            return Contains( argKey, false );
        }

        public bool Contains( string argKey, bool caseSensitive )
        {
            return indexOf( argKey, caseSensitive ) != -1;
        }
        
        /// <returns>string.Empty if an argKey value empty. </returns>
        public string GetArgValue( string argKey ) 
        {
            return this.GetArgValue( argKey, false ); 
        }
        
        /// <returns>string.Empty if an argKey value empty. </returns>
        public string GetArgValue( string argKey, bool caseSensitive ) 
        {
            StringCollection argList = this.argList;
            int index = indexOf( argKey, caseSensitive );
            
            string argValue = string.Empty;

            if ( index != -1 )
            {
                // Example: "/DIRPATH:C:\data" matches key "dirpath". The first ':' follows
                // "DIRPATH", so the value is "C:\data" and later colons are kept. An argument
                // without ':' yields string.Empty, the same as a missing argument.
                string arg = argList[index];
                int iDelimiter = arg.IndexOf(':');
                if ( iDelimiter != -1 )
                {
                    argValue = arg.Substring(iDelimiter+1);
                }
            }

            return argValue;
        }
        
        /// <returns>-1 if not found. </returns>
        private int indexOf( string argKey, bool caseSensitive )
        {
            StringCollection argList = this.argList;
            
            int index = -1;
            if ( argKey != null && argKey.Length > 0 )
            {
                // The search key is uppercased once here and each argument key inside the loop, so
                // "-dirpath:x" matches "DIRPATH" when caseSensitive is false.
                argKey = caseSensitive ? argKey : argKey.ToUpper();
                
                int i = 0;
                foreach ( string arg in argList )
                {
                    // trim
                    string key = arg.TrimStart("/-".ToCharArray());
    
                    // key<:text> is unified
                    key = key.Split(':')[0];
                    key = caseSensitive ? key : key.ToUpper();

                    if ( key == argKey )
                    {
                        index = i;
                        break;
                    }
                    ++i;
                }
            }
            return index;
        }

        public override string ToString()
        {
            StringCollection argList = this.argList;

            string argText = string.Empty;
            
            // Arguments are joined with ", ", for example "/DIRPATH:x, /F".
            if ( argList.Count > 0 )
            {
                argText += argList[0];
                for ( int i = 1; i < argList.Count; ++i )
                {
                    argText += ", " + argList[i];
                }
            }
            else
            {
                argText += "(none)";
            }

            return argText;
        }
    }	
}
