/*
 * Runs three user-record operations against _userDatabase: recording a mail error, unlocking a
 * locked CyveTor user, and refreshing names from Windows directory data. Each loads the stored
 * user by query, checks its state, gets a changed copy from SetMailError, Unlock or Update, and
 * saves that copy. The lock secret is stored encrypted with TripleDesCipher and is decrypted
 * before comparison. On unlock, the password is hashed, while the token and cookie secret are
 * encrypted.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService: IUserService
{
    /// <summary>
    /// Only users of type "CyveTor" with a non-empty LockSecret accept a mail error; otherwise an
    /// exception is thrown.
    /// </summary>
    public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task(nameof(UserService) + "." + nameof(SetMailErrorAsync));

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
        var user = users.SingleOrDefault();
        if (user == null)
        {
            throw new ArgumentException($"User with id {userId} could not be found.");
        }
        if (user.UserType != "CyveTor")
        {
            throw new InvalidOperationException("Invalid user type");
        }
        if (string.IsNullOrEmpty(user.LockSecret))
        {
            throw new InvalidOperationException("Invalid user active status.");
        }
        // SetMailError returns the changed user, so the reassigned value is the one saved.
        user = user.SetMailError(mailError);
        await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }


    /// <summary>
    /// Throws if any of the four secrets is empty. Returns null for no match, no stored lock
    /// secret, or a wrong secret, so the caller can't tell these apart.
    /// </summary>
    public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task(nameof(UserService) + "." + nameof(UnlockUserAsync));

        var cyveTorUser = (CyveTorUser)user;
        if (string.IsNullOrEmpty(cyveTorUser.LockSecret) || string.IsNullOrEmpty(cyveTorUser.Password) || string.IsNullOrEmpty(cyveTorUser.Token) || string.IsNullOrEmpty(cyveTorUser.CookieSecret))
        {
            throw new ArgumentException("UnlockUser arguments are missing.");
        }
        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), cancellationToken).ConfigureAwait(false);
        var dbUserOrNull = users.SingleOrDefault();
        // The stored secret is decrypted so it can be compared with the plain value supplied by
        // the caller.
        if (dbUserOrNull == null || dbUserOrNull.LockSecret == null || !LockSecretMatches(TripleDesCipher.Decrypt(dbUserOrNull.LockSecret), cyveTorUser.LockSecret))
        {
            return null;
        }
        var passwordHash = _passwordHasher.HashPassword(cyveTorUser.Password);
        string? token = TripleDesCipher.Encrypt(cyveTorUser.Token);
        string? cookieSecretKey = TripleDesCipher.Encrypt(cyveTorUser.CookieSecret);
        var newDbUser = dbUserOrNull.Unlock(passwordHash, token, cookieSecretKey);
        return await _userDatabase.SaveAsync(newDbUser, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// FixedTimeEquals compares the UTF-8 bytes in time that doesn't depend on where they differ,
    /// and returns false for different lengths.
    /// </summary>
    private static bool LockSecretMatches(string? stored, string provided)
    {
        if (stored == null)
        {
            return false;
        }
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(stored),
            System.Text.Encoding.UTF8.GetBytes(provided));
    }

    /// <summary>
    /// Updates username and display name from Active Directory, but only for Windows authentication
    /// </summary>
    public async Task UpdateNameFromActiveDirectory(ServerUser user, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task(nameof(UserService) + "." + nameof(UpdateNameFromActiveDirectory));

        // Only Windows authentication looks the user up, treating UserKey as a security id.
        var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows" 
            ? _windowsUserFinder.FindBySecurityId(user.UserKey) 
            : null;
        if (windowsUser == null)
        {
            return;
        }
        // Waits up to 30 seconds. Null details leave the display name unchanged.
        var details = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
        string? displayName = details?.Name;
        // Skips the save when nothing would change, for example when no display name is returned
        // and the username already matches.
        if ((displayName == null || user.DisplayName == displayName) && user.Username == windowsUser.Username)
        {
            return;
        }
        await _userDatabase.SaveAsync(user.Update(windowsUser.Username, displayName ?? user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
    }
}
