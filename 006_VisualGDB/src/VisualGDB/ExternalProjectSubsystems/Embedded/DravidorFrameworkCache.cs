/*
 * Holds one configured framework set in a public field.
 */
namespace VisualGDB.ExternalProjectSubsystems.Embedded
{
    public class DravidorFrameworkCache
    {
        public VisualGDB.Backend.Subsystems.Project.ConfiguredFrameworkSet Frameworks;
    }
}
