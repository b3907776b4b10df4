/*
 * Holds a command's name together with its RunCommand and CanRunCommand values.
 */
namespace WELBETOR.Plugins.PointCloud
{
    internal class CommandInfo
    {
        public string Name { get; set; }

        public RunCommand Command { get; set; }

        public CanRunCommand CanRunCommand { get; set; }
    }
}
