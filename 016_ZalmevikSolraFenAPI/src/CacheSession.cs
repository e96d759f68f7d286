using System;

namespace Zalmevik.SolraFen.API
{
	public class CacheSession: IDisposable
	{
		// The cache and count of one thread. Each session keeps the one of the thread that made
		// it, as the finalizer runs on another thread.
		private class ThreadCache
		{
			internal Zalmevik.SolraFen.API.DALRIVIK50.EffectiveCache m_cache;
			internal Int32 m_refCount;
		}

		[ThreadStatic]
		private static ThreadCache g_threadCache;
		private readonly ThreadCache m_threadCache;
		private Boolean m_isDisposed;
		
			
		internal static Zalmevik.SolraFen.API.DALRIVIK50.EffectiveCache Cache
		{
			get{ return g_threadCache == null ? null : g_threadCache.m_cache;}
		}

		public CacheSession(Zalmevik.SolraFen.API.Cims cims)
		{
			if(g_threadCache == null)
			{
				g_threadCache = new ThreadCache();
			}
			m_threadCache = g_threadCache;
			lock(m_threadCache)
			{
				if(m_threadCache.m_cache == null)
				{
					m_threadCache.m_cache = new Zalmevik.SolraFen.API.DALRIVIK50.EffectiveCache(cims);
					m_threadCache.m_refCount = 0;
				}
				m_threadCache.m_refCount++;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(Boolean disposing)
		{
			// Guard so disposing twice never decrements the shared count twice.
			if(!m_isDisposed)
			{
				lock(m_threadCache)
				{
					m_threadCache.m_refCount--;
					// The last session of its thread drops the cache, so the next session builds
					// a fresh one.
					if(m_threadCache.m_refCount <= 0)
					{
						m_threadCache.m_cache = null;
						m_threadCache.m_refCount = 0;
					}
				}
				m_isDisposed = true;
			}
		}

		~CacheSession()
		{
			Dispose(false);
		}
	}
}
