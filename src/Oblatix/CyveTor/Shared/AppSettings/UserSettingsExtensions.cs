using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Oblatix.CyveTor.Shared.AppSettings
{
	/// <summary>
	/// The settings that name users, and the directory stand-in's file.
	/// </summary>
	public static class UserSettingsExtensions
	{
		[NotNull]
		public static List<CustomWorkTimeSettings> GetWorkTimeCustomWorkTime([NotNull] this GlobalAppSettingsUpdater updater)
		{
			return updater.Get<List<CustomWorkTimeSettings>>(CustomWorkTimePath) ?? [];
		}

		public static void SetWorkTimeCustomWorkTime([NotNull] this GlobalAppSettingsUpdater updater, [NotNull] List<CustomWorkTimeSettings> workTimes)
		{
			updater.Set(CustomWorkTimePath, workTimes);
		}

		/// <summary>
		/// Drops the e-mail report entries kept for the user ("EmailReports.&lt;user id&gt;").
		/// </summary>
		public static void CollectUserEmailReportGarbage([NotNull] this GlobalAppSettingsUpdater updater, int userId, [NotNull] ILogger logger)
		{
			var reports = updater.Get<JObject>(EmailReportsPath);
			if (reports != null && reports.Remove(userId.ToString()))
			{
				updater.Set(EmailReportsPath, reports);
				logger.LogInformation("E-mail reports of user {UserId} removed.", userId);
			}
		}

		/// <summary>
		/// The directory stand-in's JSON file (--directory-file).
		/// </summary>
		[CanBeNull]
		public static string DirectoryFile([NotNull] this IGlobalAppSettingsSnapshot snapshot)
		{
			return snapshot.Configuration["DirectoryFile"];
		}

		const string CustomWorkTimePath = "WorkTime.CustomWorkTime";
		const string EmailReportsPath = "EmailReports";
	}
}
