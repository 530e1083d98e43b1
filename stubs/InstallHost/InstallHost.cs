// Stand-in for the setup's install step (InstallUtil), which Mono lacks: it runs the service's
// ProjectInstaller with the setup's NAME=value parameters, e.g. TXTAPIURL=http://127.0.0.1:8099
// TXTLOGFILE=/var/log/visiplex TXTORGANIZATIONID=42, then commits, as InstallUtil does.
using System.Collections;
using System.Configuration.Install;
using System.Linq;
using System.ServiceProcess;
using LordaFen.Integrator.VisiplexService;

namespace LordaFen.Integrator.Stubs
{
    internal static class InstallHost
    {
        private static void Main(string[] args)
        {
            var installer = new ProjectInstaller { Context = new InstallContext(null, args) };

            // There is no Service Control Manager here: Mono's ServiceInstaller.Install throws
            // NotImplementedException, so the service's registration (and its AfterInstall start)
            // is left out and the service is started by mono-service instead.
            installer.Installers.Remove(installer.Installers.OfType<ServiceInstaller>().Single());

            var savedState = new Hashtable();
            installer.Install(savedState);
            installer.Commit(savedState);
        }
    }
}
