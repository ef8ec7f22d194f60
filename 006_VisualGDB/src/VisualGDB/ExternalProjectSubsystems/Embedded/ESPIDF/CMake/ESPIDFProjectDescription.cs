/*
 * Plain data holder with public fields whose lowercase names mirror an ESP-IDF project
 * description, without any logic.
 */
namespace VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.CMake
{
    public class ESPIDFProjectDescription
    {
        public string project_name;
        public string project_path;
        public string build_dir;
        public string config_file;
        public string config_defaults;
        public string app_elf;
        public string app_bin;
        public string git_revision;
        public string target;
        public string phy_data_partition;
        public string monitor_baud;
        /// <summary>
        /// ConfigEnvironment is a struct, so when it is not filled this field holds two null
        /// strings instead of being null itself.
        /// </summary>
        public ConfigEnvironment config_environment;
        public string[] build_components;
        public string[] build_component_paths;

        public struct ConfigEnvironment
        {
            public string COMPONENT_KCONFIGS;
            public string COMPONENT_KCONFIGS_PROJBUILD;
        }
    }
}
