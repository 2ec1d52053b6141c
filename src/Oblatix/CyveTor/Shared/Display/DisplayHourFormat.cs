namespace Oblatix.CyveTor.Shared.Display
{
	public enum DisplayHourFormat
	{
		H24,
		H12
	}

	/// <summary>
	/// How report times are written: hours and minutes ("7:30") or decimal hours ("7.5").
	/// </summary>
	public enum TimeSpanFormat
	{
		HoursMinutes,
		Decimal
	}
}
