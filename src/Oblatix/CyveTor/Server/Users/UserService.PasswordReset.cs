/*
 * Provides three maintenance operations on user accounts over the user database: it renames
 * accounts whose usernames collide ignoring case, and it runs two kinds of password reset. Each
 * operation reads users through _userDatabase, builds updated records and writes them back with
 * SaveAsync. The checked reset decrypts the stored reset secret and compares it in constant time
 * with the supplied one. The hard reset skips that check. Both resets hash the new password and
 * encrypt the token and cookie secret with TripleDesCipher before saving.
 */
using System.Security.Cryptography;
using System.Text;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(RenameDuplicateUsernames)}");
        var users     = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
        // Null or empty usernames are skipped. Grouping ignores case, so "Admin" and "admin" land
        // in one group. Only groups holding more than one account go on to be renamed.
        var duplicate = users.Where(user => !string.IsNullOrEmpty(user.Username))
                             .GroupBy(user => user.Username, StringComparer.OrdinalIgnoreCase)
                             .ToDictionary(group => group.Key, group => group.ToArray())
                             .Where(pair => pair.Value.Length > 1);

        foreach (var (duplicateUsername, accounts) in duplicate)
        {
            // Under Windows authentication, the account whose UserKey matches the Windows user
            // found for this name keeps the name. If there is no such user or no matching account,
            // the group's first account keeps it. SingleOrDefault throws if several accounts in
            // the group share that UserKey.
            var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
                                  ? _windowsUserFinder.Find(duplicateUsername)
                                  : null;
            
            var activeUser = windowsUser != null
                                 ? (accounts.SingleOrDefault(account => account.UserKey == windowsUser.UserKey) ?? accounts[0])
                                 : accounts[0];
            
            var index = 0;
            foreach (var account in accounts.Where(account => ReferenceEquals(account, activeUser) == false))
            {
                // The suffix is built from each account's own spelling, with the index left out
                // the first time. For example, three "bob" accounts keep the first as "bob" and
                // rename the others to "bob_old" and "bob_old1".
                var username = $"{account.Username}_old{(index == 0 ? "" : index.ToString())}";
                await _userDatabase.SaveAsync(account
                                                  .Update(username, account.DisplayName, account.UserKey), cancellationToken).ConfigureAwait(false);
                index++;
                
                ApplicationLog.WriteInfo(
                    $"User with id {account.UserId} renamed from {account.Username} to {username}.");
            }
        }
    }

    public async Task<ServerUser?> ResetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(ResetPasswordAsync)}");
        // A missing field throws rather than returning null, so callers can tell bad input apart
        // from a failed secret check.
        if (string.IsNullOrEmpty(cyveTorUser.PasswordResetSecret) ||
            string.IsNullOrEmpty(cyveTorUser.Password)            ||
            string.IsNullOrEmpty(cyveTorUser.Token)               ||
            string.IsNullOrEmpty(cyveTorUser.CookieSecret))
            throw new ArgumentException("ResetPassword arguments are missing.");

        var existingUsers =
            await _userDatabase
                 .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey),
                           cancellationToken)
                 .ConfigureAwait(false);

        // SingleOrDefault throws if the type-and-key query matches more than one user. No match,
        // or a user with no stored reset secret, yields null.
        var existingUser = existingUsers.SingleOrDefault();
        if (existingUser?.PasswordResetSecret == null)
            return null;
        var storedResetSecret = TripleDesCipher.Decrypt(existingUser.PasswordResetSecret);
        // A secret that fails to decrypt yields null. FixedTimeEquals compares the UTF-8 bytes in
        // time that does not depend on where they first differ, and it returns false when the
        // lengths differ.
        if (storedResetSecret == null ||
            !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(storedResetSecret),
                                                     Encoding.UTF8.GetBytes(cyveTorUser.PasswordResetSecret)))
            return null;
        var passwordHash = _passwordHasher.HashPassword(cyveTorUser.Password);
        var token = TripleDesCipher.Encrypt(cyveTorUser.Token);
        var cookieSecret = TripleDesCipher.Encrypt(cyveTorUser.CookieSecret);
        var updatedUser = existingUser.ResetPassword(passwordHash, token, cookieSecret);
        return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser?> ResetPasswordHardAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(ResetPasswordHardAsync)}");
        // Unlike ResetPasswordAsync, no reset secret is required or compared. Any single user
        // matching the type and key is reset.
        if (string.IsNullOrEmpty(cyveTorUser.Password) ||
            string.IsNullOrEmpty(cyveTorUser.Token)    ||
            string.IsNullOrEmpty(cyveTorUser.CookieSecret))
            throw new ArgumentException("ResetPasswordHard arguments are missing.");

        var existingUsers =
            await _userDatabase
                 .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey),
                           cancellationToken)
                 .ConfigureAwait(false);

        var existingUser = existingUsers.SingleOrDefault();
        if (existingUser == null)
            return null;

        var passwordHash = _passwordHasher.HashPassword(cyveTorUser.Password);
        var token = TripleDesCipher.Encrypt(cyveTorUser.Token);
        var cookieSecret = TripleDesCipher.Encrypt(cyveTorUser.CookieSecret);
        var updatedUser = existingUser.ResetPasswordHard(passwordHash, token, cookieSecret);
        return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
    }
}
