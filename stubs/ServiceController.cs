// A plain stand-in for the framework's ServiceController, whose Mono build throws on Linux; the
// service it stands for belongs to another program. Each service it is asked for starts as running,
// Stop and Start change that, and each change is written to the console.
using System;
using System.Threading;

namespace System.ServiceProcess
{
	public enum ServiceControllerStatus
	{
		Stopped = 1,
		Running = 4
	}

	//-
	public class ServiceController
	{
		private string serviceName;

		public ServiceController(string name)
		{
			this.serviceName = name;
			this.Status = ServiceControllerStatus.Running;
		}

		public ServiceControllerStatus Status { get; private set; }

		public void Stop()
		{
			this.SetStatus(ServiceControllerStatus.Stopped);
		}

		public void Start()
		{
			this.SetStatus(ServiceControllerStatus.Running);
		}

		public void WaitForStatus(ServiceControllerStatus desiredStatus)
		{
			while (this.Status != desiredStatus) Thread.Sleep(100);
		}

		private void SetStatus(ServiceControllerStatus status)
		{
			this.Status = status;
			Console.WriteLine(this.serviceName + ": " + status);
		}
	}
}
