/*
 * Caches, per Type, the public methods and the decorator filters that reflection finds on them,
 * and builds an entry on the first request. Get serves hits from the read dictionary. On a miss it
 * builds a MetaCacheItem and passes it to Add, which writes under a lock into a second dictionary
 * and then publishes a fresh copy of it as the read dictionary, so readers only see a dictionary
 * that is not written after it is assigned.
 */
#define THREAD_SAFE
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MelleVia.Aop
{
    public static class MetaCache
    {
        /// <summary>
        /// 缓存
        /// </summary>
        private static Dictionary<Type, MetaCacheItem> _cache = new Dictionary<Type, MetaCacheItem>();
        //子缓存, 小于缓存, 用作添加用... 当重复使用 lock 时... 就可以就行查找在进行访问 cache, 这样来对线程安全操作...
        private static Dictionary<Type, MetaCacheItem> _subCache = new Dictionary<Type, MetaCacheItem>();
        //线程锁...
        private static readonly object _synLock = new object();

        /// <summary>
        /// 添加本地调用器的缓存
        /// </summary>
        /// <param name="type">目标类型</param>
        /// <param name="item">调用器</param>
        public static void Add(Type type, MetaCacheItem item)
        {
            // The unlocked check skips the lock for types already published, and the check on
            // _subCache inside the lock stops two threads from adding the same type twice.
            if (!_cache.ContainsKey(type))
            {
                lock (_synLock)
                {
                    if (!_subCache.ContainsKey(type))
                    {
                        _subCache.Add(type, item);
                        // Assigning a copy rather than adding to _cache means a TryGet running at
                        // the same time reads a finished dictionary.
                        _cache = new Dictionary<Type, MetaCacheItem>(_subCache);
                    }
                }
            }
        }
        public static MetaCacheItem Get(Type type)
        {
            MetaCacheItem result;
            if (!TryGet(type, out result))
            {
                var methodInfos = new List<MetaMethodInfo>();

                // GetMethods returns public methods, inherited ones included.
                var methods = type.GetMethods();
                foreach (var methodInfo in methods)
                {
                    //获取装饰器
                    var filters = methodInfo.GetCustomAttributes(typeof(IDecoratorFilter), true) as IDecoratorFilter[];
                    // Filters are stored reversed: reflection's order [A, B] is stored as [B, A],
                    // and TypeFactory wraps in stored order, so A's result ends up as the
                    // outermost invoker.
                    methodInfos.Add(new MetaMethodInfo(methodInfo, filters.Reverse().ToArray()));
                }

                result = new MetaCacheItem(type, methodInfos.ToArray());
                // If two threads miss at once, each builds an item; Add keeps the first, but each
                // caller returns the one it built.
                Add(type, result);
            }
            return result;
        }
        /// <summary>
        /// 尝试根据key获取value的数据...
        /// </summary>
        /// <param name="type"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public static bool TryGet(Type type, out MetaCacheItem result)
        {
            return _cache.TryGetValue(type, out result);
        }
    }
}
