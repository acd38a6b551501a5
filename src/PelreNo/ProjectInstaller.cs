/*
 * Installer that installation tools discover through RunInstaller; its constructor builds the
 * LocalSystem, delayed-automatic-start service installers.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace PelreNo
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
