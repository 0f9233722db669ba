/*
 * Plain data holders for a county code and name, and for a version number with its location.
 */
using Avalonia.Collections;

namespace talnorex
{
    public class CountyInfo
    {
        public string Code { get; set; }
        public string Name { get; set; }

        public CountyInfo() 
        {
            Code = "";
            Name = "";
        }

        /// <summary>
        /// Returning Name makes text display of the item show the county name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }

    public class VersionInfo
    {
        public float Version { get; set; }
        public string Location { get; set; } = "";

        public VersionInfo() { }
    }
}
