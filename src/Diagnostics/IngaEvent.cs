using Calvevel.Diagnostics;
using System;
using System.Collections.Generic;
using System.Collections;

namespace Calvevel.Diagnostics
{
	/// <summary>
	/// Represents a custom event.
	/// </summary>
	public sealed class IngaEvent
	{
		/// <summary>
		/// Initializes a new IngaEvent instance.
		/// </summary>
		public IngaEvent()
		{
			// Each new instance gets a distinct GUID string; the public setter can still overwrite
			// it.
			this.event_id = Guid.NewGuid().ToString();
		}

		/// <summary>
		/// The session ID 
		/// </summary>
		public string session_id { get; set; }

		/// <summary>
		/// Event ID
		/// </summary>
		public string event_id { get; set; }

		/// <summary>
		/// Event timestamp
		/// </summary>
		public int event_time { get; set; }

		/// <summary>
		/// Event signature
		/// </summary>
		public string signature { get; set; }

		/// <summary>
		///  An identifier for the type of the event which occured
		/// </summary>
		public string event_type { get; set; }

		/// <summary>
		/// List of Key-Value pair
		/// </summary>
		public IDictionary<string, object> customParameters { get; set; }

		/// <summary>
		/// Grouping information for this event
		/// </summary>
		public EventGroup group { get; set; }

		/// <summary>
		/// A null event_type yields "IngaEvent: ", since string.Format renders null as empty.
		/// </summary>
		public override string ToString()
		{
			return string.Format("IngaEvent: {0}", this.event_type);
		}
	}
}
