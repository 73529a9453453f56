using System;

namespace Solnenia.Services
{
	/// <summary>
	/// Reads the ExtendedFormat polling value "minute hour day month dayOfWeek", each field a
	/// number or *; dayOfWeek counts from 0, Sunday.
	/// </summary>
	public class ExtendedFormatHelper
	{
		/// <summary>
		/// True once a minute that the format matches has come after lastUpdate and no later than now.
		/// </summary>
		public static bool IsExtendedExpired(string format, DateTime lastUpdate, DateTime now)
		{
			string[] fields = format.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			if (fields.Length != 5)
			{
				throw new Exception("Invalid extended format: " + format);
			}
			DateTime moment = new DateTime(lastUpdate.Year, lastUpdate.Month, lastUpdate.Day, lastUpdate.Hour, lastUpdate.Minute, 0).AddMinutes(1);
			while (moment <= now)
			{
				if (Matches(fields[0], moment.Minute) && Matches(fields[1], moment.Hour) && Matches(fields[2], moment.Day)
					&& Matches(fields[3], moment.Month) && Matches(fields[4], (int)moment.DayOfWeek))
				{
					return true;
				}
				moment = moment.AddMinutes(1);
			}
			return false;
		}

		private static bool Matches(string field, int value)
		{
			return field == "*" || int.Parse(field) == value;
		}
	}
}
