/*
 * Holds a workstation's settings as a plain record: string properties start empty rather than
 * null, while the number and flag values are public fields that keep their type defaults.
 */
namespace TalnoRex
{
    public class WorkStation
    {
        public int ID;
        public string name { get; set; } = "";
        public float version;
        public bool autoUpdate;
        public int county_number;
        public string check_printer { get; set; } = "";
        public bool check_printer_enabled;
        public string UUID { get; set; } = "";
        public string created { get; set; } = "";
        public bool active;
        public bool CBR;
        public bool ATWS;
        public string county_name { get; set; } = "";
        public string userType { get; set; } = "";
    }
}
