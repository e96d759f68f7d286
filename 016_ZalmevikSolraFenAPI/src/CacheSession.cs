using System;

namespace Zalmevik.SolraFen.API
{
	public class CacheSession: IDisposable
	{
		[ThreadStatic]
		private static Zalmevik.SolraFen.API.DALRIVIK50.EffectiveCache g_cache;
		[ThreadStatic]
		private static Int32 g_refCount;
		private Boolean m_isDisposed;
		
			
		internal static Zalmevik.SolraFen.API.DALRIVIK50.EffectiveCache Cache
		{
			get{ return g_cache;}
		}

		public CacheSession(Zalmevik.SolraFen.API.Cims cims)
		{
			if(g_cache == null)
			{
				g_cache = new Zalmevik.SolraFen.API.DALRIVIK50.EffectiveCache(cims);
				g_refCount = 0;
			}
			g_refCount++;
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
				g_refCount--;
				// The last session on this thread drops the cache, so the next session builds a
				// fresh one.
				if(g_refCount <= 0)
				{
					g_cache = null;
					g_refCount = 0;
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
