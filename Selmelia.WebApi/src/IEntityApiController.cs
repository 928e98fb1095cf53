/*
 * Declares the HTTP contracts for entity controllers that count, delete, create, update and read
 * entities, selecting them by filter, ordering, paging and include strings or by integer id. Both
 * variants are disposable Web API controllers. The second variant accepts TEntity on writes but
 * returns TResponse on reads, so the shape sent back can differ from the stored entity.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;

namespace Selmelia.WebApi
{
    public interface IEntityApiController<TEntity> : IHttpController, IDisposable where TEntity : class
    {
        [HttpGet] Task<int> Count(string filter = null);
        [HttpDelete] Task<int> Delete(string filter = null);
        [HttpPost] Task<HttpResponseMessage> Post([FromBody] TEntity value);
        [HttpPut] Task<HttpResponseMessage> Put([FromBody] TEntity value);
        [HttpGet] Task<TEntity> Find(string filter, string include = null);
        /// <summary>
        /// This overload reads a list by query strings and paging numbers, while the overload below
        /// fetches one item by integer id.
        /// </summary>
        [HttpGet] Task<ICollection<TEntity>> Get(string filter = null, string orderby = null, int top = -1, int skip = -1, string include = null);
        [HttpGet] Task<TEntity> Get(int id, string include = null);
    }

    public interface IEntityApiController<TEntity, TResponse> : IHttpController, IDisposable where TEntity : class where TResponse : class
    {
        [HttpGet] Task<int> Count(string filter = null);
        [HttpDelete] Task<int> Delete(string filter = null);
        [HttpPost] Task<HttpResponseMessage> Post([FromBody] TEntity value);
        [HttpPut] Task<HttpResponseMessage> Put([FromBody] TEntity value);
        [HttpGet] Task<TResponse> Find(string filter, string include = null);
        [HttpGet] Task<ICollection<TResponse>> Get(string filter = null, string orderby = null, int top = -1, int skip = -1, string include = null);
        [HttpGet] Task<TResponse> Get(int id, string include = null);
    }
}
