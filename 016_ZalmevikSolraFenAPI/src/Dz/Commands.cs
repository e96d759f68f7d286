/*
 * Lazily yields a Command for each Azman operation found by each stored filter, in filter order.
 * When a cache session is active and a filter has a role but no name, that filter's commands are
 * collected and stored in the cache under its role. Errors raised while stepping through
 * operations are rethrown as ApplicationException with readable messages.
 */
namespace Zalmevik.SolraFen.API.Dz
{
	internal class Commands : ICommands, System.Collections.IEnumerable
	{
		private System.Collections.Generic.List<Command.Filter> m_pcmdFilters = new System.Collections.Generic.List<Command.Filter>();

		private Commands() {}

		internal static Commands CreateEmpty()
		{
			return new Commands();
		}
		internal static Commands Create(Command.Filter filter)
		{
			return Create(new Command.Filter[] {filter});
		}
		internal static Commands Create(Command.Filter[] filters)
		{
			Commands pcmds = new Commands();
			// A null array throws here; the filters are copied into the list, so later changes to
			// the array do not affect this instance.
			int cpFilter = filters.Length;
			for (int iFilter = 0; iFilter < cpFilter; iFilter++)
			{
				pcmds.m_pcmdFilters.Add(filters[iFilter]);
			}
			return pcmds;
		}

		public System.Collections.IEnumerator GetEnumerator()
		{
			// Since the iterator body is deferred, the cache is read when enumeration starts, not
			// when GetEnumerator is called.
			DALRIVIK50.EffectiveCache cache = CacheSession.Cache;
			foreach (Command.Filter pcmdFilter in m_pcmdFilters)
			{
				Role cacheRole = null;
				System.Collections.Generic.List<Command> cachedCmds = null;
				bool fCacheResult = false;
				// only cache the list rights result
				if (cache != null && pcmdFilter.Role != null && string.IsNullOrEmpty(pcmdFilter.Name))
				{
					fCacheResult = true;
					cacheRole = Role.Create(pcmdFilter.Role);
					cachedCmds = new System.Collections.Generic.List<Command>();
				}
				System.Collections.Generic.IEnumerator<Azman.Operation> enumerator = pcmdFilter.FindAll().GetEnumerator();
				// Stepping goes through the wrapper below so that deleted roles or stores surface
				// as ApplicationException.
				while (Commands.MoveNext(enumerator))
				{
					Command pcmd = Command.Create(enumerator.Current);
					if (fCacheResult)
					{
						cachedCmds.Add(pcmd);
					}
					yield return pcmd;
				}

				// Reached only if the caller enumerated every operation of this filter; breaking
				// out early skips this, so a partial list is never cached.
				if (fCacheResult)
				{
					cache.AddCmds(cacheRole, cachedCmds);
				}
			}
		}

		// MoveNext will throw exception when the operation is deleted.
		// catch the exception and generate a friendly exception instead of obscure COM exception
		private static bool MoveNext(
			System.Collections.Generic.IEnumerator<Azman.Operation> enumerator)
		{
			try
			{
				return enumerator.MoveNext();
			}
			catch (Azman.ObjectNotFoundException<Azman.Role> exp)
			{
				// The original exception is kept as the inner exception.
				throw new System.ApplicationException(string.Format(
					"Cannot find the role {0}/{1}. It may be deleted already.", 
					Role.GetDisplayName(exp.Object.Name), exp.Object.Store.Zone.Name), exp);
			}
			catch (Azman.ObjectNotFoundException<Azman.Store> exp)
			{
				throw new System.ApplicationException(string.Format(
					"Cannot find authorization data for zone {0}. It may be deleted already.", 
					Util.AD.DirectoryServices.GetCanonicalNameFromLdapPath(
						exp.Object.Zone.ADsPath)), exp);
			}
			catch (System.Runtime.InteropServices.COMException exp)
			{
				throw new System.ApplicationException(string.Format(
					"Failed to load command rights. Reason: {0}", 
					exp.Message), exp);
			}
		}
	}
}
