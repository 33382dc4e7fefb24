using System.ServiceProcess;

namespace JaldaBex
{
    /// <summary>
    /// The Windows service "JaldaBex": runs the gateway engine from start to stop.
    /// </summary>
    internal sealed class GatewayService : ServiceBase
    {
        Engine engine;

        public GatewayService() { ServiceName = "JaldaBex"; }

        protected override void OnStart(string[] args) { engine = new Engine(); engine.Start(); }

        protected override void OnStop() { engine.Dispose(); }
    }
}
