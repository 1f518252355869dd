// Stand-in for the helper service: publishes UNCRemoting.Connector, which does the folder connect
// and check itself, on tcp://localhost:20050/Connector until the process is ended.
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using UNCRemoting;

static class UNCService
{
	static void Main()
	{
		Hashtable properties = new Hashtable();
		properties["port"] = 20050;
		properties["rejectRemoteRequests"] = true;
		ChannelServices.RegisterChannel(new TcpServerChannel(properties, null), false);
		RemotingConfiguration.RegisterWellKnownServiceType(typeof(Connector), "Connector", WellKnownObjectMode.Singleton);
		System.Console.WriteLine("Connector listening on tcp://localhost:20050/Connector");
		Thread.Sleep(Timeout.Infinite);
	}
}
