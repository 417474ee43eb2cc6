namespace Calvevel.Diagnostics
{
	public sealed class LogEntry
	{
		public bool IsError { get; set; }

		public string Message { get; set; }
	}
}
