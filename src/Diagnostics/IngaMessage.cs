using System.Collections.Generic;

namespace Calvevel.Diagnostics
{
	/// <summary>
	/// One analytics POST body: the app's identity, taken from Logger's settings, and the events of one
	/// group.
	/// </summary>
	class IngaMessage
	{
		public string app_id { get; set; } = Logger.AppId;
		public string app_version { get; set; } = Logger.AppVersion;
		public string ads_sdk_version { get; set; } = Logger.AdsSDKVersion;
		public string user_id { get; set; } = Logger.UserID;
		public string device_id { get; set; } = Logger.DeviceID;
		public int install_time { get; set; } = Logger.InstallTime;
		public List<IngaEvent> events { get; set; } = new List<IngaEvent>();

		public void Add(IngaEvent ingaEvent)
		{
			events.Add(ingaEvent);
		}

		public bool HasEvents()
		{
			return events.Count > 0;
		}

		/// <summary>
		/// Sets each event's signature to the MD5 of its session_id, event_id, event_type and event_time
		/// joined.
		/// </summary>
		public void Sign()
		{
			foreach (var ingaEvent in events)
			{
				ingaEvent.signature = MD5Generator.ComputeMD5(ingaEvent.session_id + ingaEvent.event_id + ingaEvent.event_type + ingaEvent.event_time);
			}
		}
	}
}
