// The paths that AppSettings.UpdateDependencies hands to the program's other modules. Those modules
// are not in this repository, so only the members it sets stand here.
namespace ExpertSystem
{
    public class Utils
    {
        public static string DBPath { get; set; }
        public static string StaticDataPath { get; set; }
        public static string StaticRulesPath { get; set; }
    }

    public class ViewGisto
    {
        public static string DBPath { get; set; }
        public static string StaticDataPath { get; set; }
    }
}

namespace ExpertView
{
    public class ViewSample
    {
        public static string DBPath { get; set; }
        public static string StaticDataPath { get; set; }
    }

    public class ViewUtils
    {
        public static string DBPath { get; set; }
        public static string StaticDataPath { get; set; }
    }
}
