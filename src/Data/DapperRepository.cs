/*
 * Runs generic create, read, update and soft-delete SQL for any BaseEntity subtype against a table
 * named exactly like the type, using Dapper over a fresh SqlConnection per call. Insert and Update
 * build their column lists by reflection through ColumnProperties, so adding a simple property to
 * an entity adds a column the table must have. Insert stamps the owner from GetUserId, which reads
 * the signed-in user or a cached token session from the current request via services resolved from
 * the provider. Reads and updates skip rows whose isdeleted flag is set, while Remove only sets
 * that flag.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Claims;
using Dapper;
using Messenger.Controllers;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace Messenger.Data;

internal class DapperRepository<T> : IDapperRepository<T> where T : BaseEntity
{

    /// <summary>
    /// Connection string; each method opens its own connection with it and disposes it when the
    /// method ends.
    /// </summary>
    private readonly string? _cs;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Bare class name used as the table name, bracketed in each query; a type Message maps to
    /// [Message].
    /// </summary>
    private string TableName;

    public DapperRepository(string cs, IServiceProvider serviceProvider)
    {
        _cs = cs;
        _serviceProvider = serviceProvider;
        TableName = typeof(T).Name;
    }

    /// <summary>
    /// The properties Insert and Update write: those of System types, excluding NotMapped and
    /// anything whose type name contains List.
    /// </summary>
    private static IEnumerable<PropertyInfo> ColumnProperties() =>
        typeof(T).GetProperties().Where(prop => !Attribute.IsDefined(prop, typeof(NotMappedAttribute))).Where(prop => prop.PropertyType.FullName.StartsWith("System.") && !prop.PropertyType.FullName.Contains("List"));

    /// <summary>
    /// Resolves the acting user's id: the NameIdentifier claim for a signed-in user, otherwise the
    /// session cached under the Token header when its user name matches the UserName header
    /// ignoring case; any other case yields an empty string, not null.
    /// </summary>
    private string? GetUserId()
    {
        var contextAccessor = _serviceProvider.GetService<IHttpContextAccessor>();
        var httpcontext = contextAccessor.HttpContext;
        if (httpcontext.User.Identity.IsAuthenticated)
        {
            return httpcontext.User.FindFirstValue(ClaimTypes.NameIdentifier);
        }
        else
        {
            var token = httpcontext.Request.Headers["Token"];
            var userName = httpcontext.Request.Headers["UserName"];
            if (!string.IsNullOrEmpty(token) && !string.IsNullOrEmpty(userName))
            {
                var cache = _serviceProvider.GetService<IMemoryCache>();
                var value = string.Empty;
                // The cache entry is a JSON string; a missing or empty entry falls through to the
                // empty result.
                if (cache.TryGetValue(token.ToString(), out value) && !string.IsNullOrEmpty(value))
                {
                    var messObj = JsonConvert.DeserializeObject<MessLogginInput>(value);
                    if (messObj != null && messObj.UserName != null)
                        if (userName.ToString().ToLower() == messObj.UserName.ToLower())
                        {
                            return messObj.UserId;
                        }
                }
            }
        }

        return "";
    }

    public async Task<int> Insert(T entity, bool firstTime = false, bool fromNonAuth = false)
    {
        // fromNonAuth keeps whatever UserId the caller set, firstTime takes the setup account's
        // id, and the default takes it from GetUserId.
        if (fromNonAuth)
        {
            entity.UserId = entity.UserId;
        }
        else
        {
            if (!firstTime)
            {
                entity.UserId = GetUserId();
            }
            else
            {
                // just for first time
                var res = await SelectQuery("select top 1 id as UserId from aspnetusers where username='setup.admin' or username='setup.admin@mail.example'", null, System.Data.CommandType.Text);
                // Throws if the lookup found no account or failed.
                entity.UserId = res[0].UserId;
            }
        }


        // Set before the query is built so it goes in as a parameter; the Computed mark on
        // CreatedDate does not stop it being written.
        entity.CreatedDate = DateTime.Now;
        // Example: properties Body, IsFile, Id, CreatedDate give @Body,@IsFile,@Id,@CreatedDate;
        // removing "@Id," leaves values @Body,@IsFile,@CreatedDate and, without the @ signs,
        // columns Body,IsFile,CreatedDate. Only an Id followed by a comma is removed.
        var allFieldsWithoutIdList = string.Join(",", ColumnProperties().Select(r => "@" + r.Name));
        var allFieldsWithoutId = allFieldsWithoutIdList;
        allFieldsWithoutId = allFieldsWithoutId.Replace("@Id,", "").Replace("@", "");
        allFieldsWithoutIdList = allFieldsWithoutIdList.Replace("@Id,", "");
        // scope_identity in the same batch returns the identity created by this insert.
        var query = @"Insert into [" + TableName + "] (" + allFieldsWithoutId + ") VALUES (" + allFieldsWithoutIdList + "); select cast(scope_identity() as int)";
        try
        {
            using var connection = new SqlConnection(_cs);
            connection.Open();
            // Returns the new identity; a failure is passed on to the caller.
            return await connection.ExecuteScalarAsync<int>(query, entity);
        }
        catch (Exception ex)
        {
            throw;
        }

        return 0;

    }

    public async Task<bool> Any()
    {
        // Counts soft-deleted rows too, so this is true once any row has been inserted.
        var query = @"select count(*) from [" + TableName + "] with(nolock)";
        try
        {
            using var connection = new SqlConnection(_cs);
            connection.Open();
            var rows = await connection.ExecuteScalarAsync<int>(query, null);
            return rows != 0;
        }
        catch (Exception ex)
        {
            throw;
        }
    }

    public async Task<int> Remove(T entity)
    {
        // Soft delete; returns 1 when a live row was flagged, 0 when the id is missing or already
        // deleted.
        var query = "update [" + TableName + "] set isdeleted=1 WHERE Id = @Id and isdeleted=0";
        using var connection = new SqlConnection(_cs);
        connection.Open();
        return await connection.ExecuteAsync(query, new { entity.Id });
    }

    public async Task<IReadOnlyList<T>> GetAll()
    {
        // Newest first by id, deleted rows left out.
        var query = "SELECT * FROM [" + TableName + "] with(nolock) where isdeleted=0 order by id desc";
        using var connection = new SqlConnection(_cs);
        connection.Open();
        var data = await connection.QueryAsync<T>(query);
        return data.ToList<T>(); ;
    }

    public async Task<T> Get(int id)
    {
        var query = "SELECT * FROM [" + TableName + "] with(nolock) WHERE Id = @Id and isdeleted=0";
        using var connection = new SqlConnection(_cs);
        connection.Open();
        // Yields null when no live row has this id.
        return await connection.QuerySingleOrDefaultAsync<T>(query, new { Id = id });
    }

    public async Task<int> Update(T entity)
    {
        // Id, CreatedDate, UserId and IsDeleted are never overwritten, so ownership and deletion
        // state stay as inserted; only the columns Insert writes are set.
        var allFieldsWithoutId = string.Join(",", ColumnProperties().Where(prop => prop.Name != "Id" && prop.Name != "CreatedDate" && prop.Name != "UserId" && prop.Name != "IsDeleted").Select(r => r.Name + "=@" + r.Name));
        var query = "UPDATE [" + TableName + "] SET " + allFieldsWithoutId + "  WHERE Id = @Id and isdeleted=0";
        using var connection = new SqlConnection(_cs);
        connection.Open();
        // Returns rows affected, 0 when the row is missing or already deleted.
        return await connection.ExecuteAsync(query, entity);
    }

    /// <summary>
    /// Runs raw SQL as given; the caller must pass values through parameter. An error is passed
    /// on to the caller.
    /// </summary>
    public async Task<List<T>> SelectQuery(string query, object parameter, CommandType commandType)
    {
        using (SqlConnection connection = new SqlConnection(_cs))
        {
            try
            {
                // Dapper opens the closed connection for the call and closes it afterwards.
                return (await connection.QueryAsync<T>(query, parameter, commandType: commandType)).ToList();
            }
            catch (Exception ex)
            {
                throw;
            }
        }
    }

    /// <summary>
    /// Like SelectQuery but maps rows to any type S, for results that are not entity rows.
    /// </summary>
    public async Task<List<S>> GetQuery<S>(string query, object parameter, CommandType commandType)
    {
        using (SqlConnection connection = new SqlConnection(_cs))
        {
            try
            {
                return (await connection.QueryAsync<S>(query, parameter, commandType: commandType)).ToList();
            }
            catch (Exception ex)
            {
                throw;
            }
        }
    }
}
