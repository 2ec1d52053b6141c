/*
 * Clears password resets older than a day by loading all users, filtering them in memory, then
 * saving each cleared user back one at a time.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Users
{
	public partial class UserService : IUserService
	{
		public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
		{
			using IDisposable _ = Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync");
			// Expired means the secret and the date are both set and more than a full day has
			// passed since the date, measured against DateTime.Now; 25 hours gives TotalDays ≈1.04
			// and qualifies, while exactly 24 hours does not.
			var users = (await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false))
			.Where(a =>
				a.PasswordResetSecret != null && 
				a.PasswordResetDate != null && 
				(DateTime.Now.Subtract(a.PasswordResetDate.Value).TotalDays > 1));

			foreach (var user in users)
			{
				// Saves run one after another, so cancelling midway leaves the users already saved
				// cleared.
				await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
			}
		}
	}
}
