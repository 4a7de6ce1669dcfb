using System.Collections.Generic;

namespace MelleVia.Aop
{
    /// <summary>
    /// Keeps items per key the way <see cref="MetaCache"/> does: reads take no lock, the first item for a key stays.
    /// Each set of type arguments, such as that of <see cref="TypeCache"/>, has a dictionary of its own.
    /// </summary>
    public abstract class Cache<TKey, TValue>
    {
        /// <summary>
        /// 缓存
        /// </summary>
        private static Dictionary<TKey, TValue> _cache = new Dictionary<TKey, TValue>();
        //子缓存, 只在 lock 中修改, 修改后复制一份发布到 _cache
        private static Dictionary<TKey, TValue> _subCache = new Dictionary<TKey, TValue>();
        //线程锁...
        private static readonly object _synLock = new object();

        /// <summary>
        /// 添加缓存, 同一个 key 只保留第一个
        /// </summary>
        /// <param name="key">键</param>
        /// <param name="item">值</param>
        public static void Add(TKey key, TValue item)
        {
            if (!_cache.ContainsKey(key))
            {
                lock (_synLock)
                {
                    if (!_subCache.ContainsKey(key))
                    {
                        _subCache.Add(key, item);
                        _cache = new Dictionary<TKey, TValue>(_subCache);
                    }
                }
            }
        }
        /// <summary>
        /// 尝试根据key获取value的数据...
        /// </summary>
        /// <param name="key">键</param>
        /// <param name="result">值</param>
        /// <returns></returns>
        public static bool TryGet(TKey key, out TValue result)
        {
            return _cache.TryGetValue(key, out result);
        }
    }
}
