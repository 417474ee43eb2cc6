/*
 * Holds the fields of one log message as settable properties and has no behavior of its own.
 */
namespace Calvevel.Diagnostics
{
	class GraylogMessage
	{
		public string short_message { get; set; }
		public string facility { get; set; }
		public string full_message { get; set; }
		public string version { get; set; }
		public string _params { get; set; }
		public int repeat_num { get; set; }
	}
}
