using System.Data;

namespace Messenger.Data;

/// <summary>
/// Dapper access to the table named after T; DapperRepository implements it. The defaults sit here
/// because callers go through the interface.
/// </summary>
public interface IDapperRepository<T> where T : BaseEntity
{
    Task<int> Insert(T entity, bool firstTime = false, bool fromNonAuth = false);
    Task<int> Remove(T entity);
    Task<IReadOnlyList<T>> GetAll();
    Task<T> Get(int id);
    Task<int> Update(T entity);
    Task<List<T>> SelectQuery(string query, object parameter, CommandType commandType);
    Task<List<S>> GetQuery<S>(string query, object parameter, CommandType commandType);
}
