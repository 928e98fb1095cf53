/*
 * Declares controller contracts for many-to-many data, where every operation takes a target id
 * alongside the usual filter, ordering, paging and include strings. Unlike the entity contracts,
 * these neither extend IHttpController nor offer Put. The three-parameter variant returns
 * TResponse on reads while still posting TEntity.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;

namespace Selmelia.WebApi
{
    public interface IManyToManyApiController<TRelation, TEntity> where TEntity : class where TRelation : class
    {
        /// <summary>
        /// Web API binds query parameters by name, so callers must send distint exactly as spelled
        /// here; the same holds for Get.
        /// </summary>
        [HttpGet] Task<int> Count(int targetId, string filter = null, bool distint = false);
        [HttpDelete] Task<int> Delete(int targetId, string filter = null);
        [HttpGet] Task<TEntity> Find(int targetId, string filter, string include = null);
        [HttpGet] Task<ICollection<TEntity>> Get(int targetId, string filter = null, string orderby = null, int top = -1, int skip = -1, string include = null, bool distint = false);
        [HttpPost] Task<HttpResponseMessage> Post(int targetId, [FromBody] TEntity value);
    }

    public interface IManyToManyApiController<TRelation, TEntity, TResponse> where TEntity : class where TRelation : class where TResponse : class
    {
        [HttpGet] Task<int> Count(int targetId, string filter = null, bool distint = false);
        [HttpDelete] Task<int> Delete(int targetId, string filter = null);
        [HttpGet] Task<TResponse> Find(int targetId, string filter, string include = null);
        [HttpGet] Task<ICollection<TResponse>> Get(int targetId, string filter = null, string orderby = null, int top = -1, int skip = -1, string include = null, bool distint = false);
        [HttpPost] Task<HttpResponseMessage> Post(int targetId, [FromBody] TEntity value);
    }
}
