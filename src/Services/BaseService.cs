/*
 * Implements the generic data-access contract on an injected ISqlSugarClient, which subclasses
 * also use through Db; each method starts a new query, so calls share only the client. CountBy
 * lets subclasses count rows per property value in memory.
 */
using System.Linq.Expressions;
using SqlSugar;
using ZALRIRO.System.Interfaces;
using ZALRIRO.System.Model;

namespace ZALRIRO.System.Services
{
    /// <summary>
    /// 基础服务
    /// </summary>
    public class BaseService<T> : IBaseService<T> where T : class, new()
    {
        protected readonly ISqlSugarClient Db;

        public BaseService(ISqlSugarClient db)
        {
            Db = db;
        }

        public List<T> GetWhere(Expression<Func<T, bool>> where, bool useCache = false, int cacheSecond = 3600) => Db.Queryable<T>().Where(where).ToList();

        public List<T> GetAll(bool useCache = false, int cacheSecond = 3600) => Db.Queryable<T>().ToList();

        public int GetCount(Expression<Func<T, bool>> where) => Db.Queryable<T>().Where(where).Count();

        public PagedInfo<T> QueryPages(PageParm parm)
        {
            int total = 0;
            // total comes back through ref as the number of all rows, not only those on this page.
            var rows = Db.Queryable<T>().ToPageList(parm.PageIndex, parm.PageSize, ref total);
            return new PagedInfo<T> { PageIndex = parm.PageIndex, PageSize = parm.PageSize, TotalCount = total, Result = rows };
        }

        public T GetId(object id) => Db.Queryable<T>().InSingle(id);

        public int Add(T entity) => Db.Insertable(entity).ExecuteCommand();

        /// <summary>
        /// Only members assigned in selectExp are written, e.g. o =&gt; new Device { IsOnline =
        /// false } changes that one column on every row lambdaExp matches; the result is the
        /// affected row count.
        /// </summary>
        public int Update(Expression<Func<T, bool>> lambdaExp, Expression<Func<T, T>> selectExp) =>
            Db.Updateable<T>().SetColumns(selectExp).Where(lambdaExp).ExecuteCommand();

        /// <summary>
        /// 按字段值统计行数
        /// </summary>
        protected Dictionary<string, int> CountBy(Func<T, string> key) =>
            GetAll().GroupBy(o => key(o) ?? "").ToDictionary(g => g.Key, g => g.Count());
    }

    public class UnitOfWork : IUnitOfWork
    {
    }
}
