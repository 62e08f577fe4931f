/*
 * Event payload carrying a ServerConnectivity value, which is fixed at construction because the
 * setter is private.
 */
using System;

namespace ManagerAPP
{
	public class ServerConnectivityChangedEventArgs : EventArgs
	{
		public ServerConnectivityChangedEventArgs(ServerConnectivity serverConnectivity)
		{
			this.ServerConnectivity = serverConnectivity;
		}


		public ServerConnectivity ServerConnectivity {
			get;
			private set;
		}
	}
}
