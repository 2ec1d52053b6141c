using Newtonsoft.Json;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;

namespace Oblatix.CyveTor.Server.Helpers.JsonDatabase
{
	/// <summary>
	/// One store: a JSON array of records in one file of the data directory, read and written
	/// whole under a lock per file.
	/// </summary>
	public class JsonDatabase<T>
	{
		public JsonDatabase([NotNull] GlobalAppSettings appSettings, [NotNull] string name)
		{
			_appSettings = appSettings;
			_name = name;
		}

		[ItemNotNull]
		public async Task<T[]> ReadAsync(CancellationToken cancellationToken)
		{
			return await UpdateAsync(items => items.ToArray(), cancellationToken, write: false).ConfigureAwait(false);
		}

		/// <summary>
		/// Runs the change on the stored records and writes them back.
		/// </summary>
		public async Task<TResult> UpdateAsync<TResult>([NotNull] Func<List<T>, TResult> change, CancellationToken cancellationToken, bool write = true)
		{
			var path = Path.Combine(_appSettings.GetSnapshot().DataDir(), "db", _name + ".json");
			using (await Locks.LockAsync(path, cancellationToken).ConfigureAwait(false))
			{
				var text = File.Exists(path) ? await File.ReadAllTextAsync(path, CancellationToken.None).ConfigureAwait(false) : null;
				var items = text == null ? [] : JsonConvert.DeserializeObject<List<T>>(text);
				var result = change(items);
				// Written only when the change changed something.
				if (write && JsonConvert.SerializeObject(items, Formatting.Indented) is var changed && changed != text)
				{
					Directory.CreateDirectory(Path.GetDirectoryName(path));
					await File.WriteAllTextAsync(path, changed, CancellationToken.None).ConfigureAwait(false);
				}
				return result;
			}
		}

		/// <summary>
		/// Replaces the record with the same id, or adds it with the next free id when its id is 0;
		/// the check, if any, sees the stored records first and may refuse the save by throwing.
		/// </summary>
		public Task<T> SaveAsync([NotNull] T item, [NotNull] Func<T, int> getId, [NotNull] Func<T, int, T> withId, CancellationToken cancellationToken, [CanBeNull] Action<List<T>> check = null)
		{
			return UpdateAsync(items =>
			{
				check?.Invoke(items);
				var id = getId(item);
				if (id == 0)
				{
					item = withId(item, NextId(items, getId));
					items.Add(item);
				}
				else
				{
					var index = items.FindIndex(i => getId(i) == id);
					if (index < 0)
					{
						items.Add(item);
					}
					else
					{
						items[index] = item;
					}
				}
				return item;
			}, cancellationToken);
		}

		/// <summary>
		/// One more than the greatest id stored; 1 for none.
		/// </summary>
		public static int NextId([NotNull] IEnumerable<T> items, [NotNull] Func<T, int> getId)
		{
			return items.Select(getId).DefaultIfEmpty().Max() + 1;
		}

		public Task<int> DeleteAsync([NotNull] Predicate<T> match, CancellationToken cancellationToken)
		{
			return UpdateAsync(items => items.RemoveAll(match), cancellationToken);
		}

		static readonly AsyncLockWithKey Locks = new(throwWhenDisposed: false);
		readonly GlobalAppSettings _appSettings;
		readonly string _name;
	}
}
