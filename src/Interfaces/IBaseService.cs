/*
 * Declares the generic data-access contract each entity service builds on: filtered or full reads,
 * counts, paging, lookup by key, insert and partial update, for any class T with a parameterless
 * constructor.
 */
using System.Linq.Expressions;
using ZALRIRO.System.Model;

namespace ZALRIRO.System.Interfaces
{
    /// <summary>
    /// 基础服务
    /// </summary>
    public interface IBaseService<T> where T : class, new()
    {
        List<T> GetWhere(Expression<Func<T, bool>> where, bool useCache = false, int cacheSecond = 3600);

        List<T> GetAll(bool useCache = false, int cacheSecond = 3600);

        int GetCount(Expression<Func<T, bool>> where);

        PagedInfo<T> QueryPages(PageParm parm);

        /// <summary>
        /// BaseService answers this with null when no row has the key.
        /// </summary>
        T GetId(object id);

        int Add(T entity);

        /// <summary>
        /// 更新lambdaExp匹配的行，只写selectExp设置的字段
        /// </summary>
        int Update(Expression<Func<T, bool>> lambdaExp, Expression<Func<T, T>> selectExp);
    }

    /// <summary>
    /// 工作单元
    /// </summary>
    public interface IUnitOfWork
    {
    }
}
