/*
 * Edits an in-memory copy of one scope's JSON and writes it back on commit. The release action
 * passed in, which frees the settings lock, runs at most once.
 */
using Newtonsoft.Json.Linq;

namespace Oblatix.CyveTor.Shared.AppSettings
{
	/// <summary>
	/// Changes one settings scope; nothing is written before CommitAsync. Holds the settings lock
	/// until disposed.
	/// </summary>
	public class GlobalAppSettingsUpdater : IDisposable
	{
		internal GlobalAppSettingsUpdater([NotNull] GlobalAppSettings settings, [NotNull] string scope, [NotNull] JObject values, [NotNull] Action release)
		{
			_settings = settings;
			_scope = scope;
			_values = values;
			_release = release;
		}

		[CanBeNull]
		public T Get<T>([NotNull] string path)
		{
			var token = _values.SelectToken(path);
			return token == null ? default : token.ToObject<T>();
		}

		public void Set<T>([NotNull] string path, [CanBeNull] T value)
		{
			// Missing or non-object parents on a dotted path are created. For example,
			// Set("Leave.ApprovalRequired", true) on {} gives {"Leave":{"ApprovalRequired":true}},
			// and it replaces a scalar Leave value.
			var parts = path.Split('.');
			var parent = _values;
			foreach (var part in parts.Take(parts.Length - 1))
			{
				if (parent[part] is not JObject child)
				{
					parent[part] = child = new JObject();
				}
				parent = child;
			}
			parent[parts[^1]] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
		}

		[NotNull]
		public string[] GetAllRootKeys()
		{
			return _values.Properties().Select(p => p.Name).ToArray();
		}

		public void Delete([NotNull] string rootKey)
		{
			_values.Remove(rootKey);
		}

		public Task CommitAsync(CancellationToken cancellationToken)
		{
			// An empty object deletes the scope file instead of writing {}.
			if (_values.HasValues)
			{
				_settings.WriteScope(_scope, _values);
			}
			else
			{
				_settings.DeleteScope(_scope);
			}
			return Task.CompletedTask;
		}

		public void Dispose()
		{
			// Exchange clears the action first, so a second Dispose releases nothing.
			Interlocked.Exchange(ref _release, null)?.Invoke();
		}

		readonly GlobalAppSettings _settings;
		readonly string _scope;
		readonly JObject _values;
		Action _release;
	}
}
