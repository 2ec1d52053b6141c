namespace Oblatix.CyveTor.Shared.Timelines
{
	/// <summary>
	/// One user's activities of one schema from one device; the server tag timeline is the
	/// user's tags timeline without a device.
	/// </summary>
	public class Timeline
	{
		/// <summary>
		/// Given by the store on the first save (TimelineStructure.CreateKey).
		/// </summary>
		public string TimelineKey { get; set; }

		public int OwnerId { get; set; }
		public TimelineSchema Schema { get; set; }
		public string DeviceName { get; set; }

		/// <summary>
		/// Set by the store on each save, as is CurrentChangeId.
		/// </summary>
		public DateTime UpdatedUtcTime { get; set; }

		public int CurrentChangeId { get; set; }

		/// <summary>
		/// The version of the client that wrote the timeline.
		/// </summary>
		public string Version { get; set; }

		/// <summary>
		/// In the device's local time. In a tags timeline each activity is one tag.
		/// </summary>
		public TimelineActivity[] Activities { get; set; } = [];

		[NotNull]
		public string GetDeviceDisplayName()
		{
			return DeviceName ?? "Server";
		}
	}

	public record TimelineActivity(DateTime Start, DateTime End, string Name, string Group);

	public record TimelineSchema(TimelineSchemaType Type)
	{
		public static TimelineSchema ComputerUsage { get; } = new(new TimelineSchemaType("ComputerUsage"));
		public static TimelineSchema Applications { get; } = new(new TimelineSchemaType("Applications"));
		public static TimelineSchema Tags { get; } = new(new TimelineSchemaType("Tags"));
	}

	public record TimelineSchemaType(string Name);

	/// <summary>
	/// A timeline key is "owner id/schema/device".
	/// </summary>
	public static class TimelineStructure
	{
		[NotNull]
		public static string CreateKey(int ownerId, [NotNull] TimelineSchema schema, [CanBeNull] string deviceName)
		{
			return ownerId + "/" + schema.Type.Name + "/" + deviceName;
		}

		public static int GetOwnerId([NotNull] string timelineKey)
		{
			return int.Parse(timelineKey.Substring(0, timelineKey.IndexOf('/')));
		}
	}
}
