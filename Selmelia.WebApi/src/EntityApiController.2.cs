/*
 * Exposes CRUD-style Web API actions over an entity service. Each read starts from
 * entityService.Query(), hands the filter, order, paging and include strings to the expression
 * builder, and runs the result asynchronously; writes go through the static EntityService helpers.
 * The builder is created once per controller with parameter name "x" and is reused by every
 * action. Lookup by id finds the entity's [Key] property by reflection and turns the id into a
 * filter string.
 */
using Selmelia.Data;
using Selmelia.Parsing;
using Selmelia.Validation;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.ExceptionHandling;

namespace Selmelia.WebApi
{
    public class EntityApiController<TEntity, TResponse> : ApiController, IEntityApiController<TEntity, TResponse> where TEntity : class where TResponse : class 
    {
        private IEntityService<TEntity> entityService;
        private ExpressionBuilder<TEntity, TResponse> builder;

        public EntityApiController(IEntityService<TEntity> entityService)
        {
            this.entityService = entityService;
            builder = new ExpressionBuilder<TEntity, TResponse>("x", null);
        }

        /// <summary>
        /// Recomputed by reflection on each access; an entity with no [Key] property yields an
        /// empty array.
        /// </summary>
        private PropertyInfo[] Keys
        {
            get { return typeof(TEntity).GetProperties().Where(x => x.GetCustomAttribute<KeyAttribute>() != null).ToArray(); }
        }

        public virtual async Task<ICollection<TResponse>> Get(string filter = null, string orderby = null, int top = -1, int skip = -1, string include = null)
        {
            return await Parsing.ExpressionBuilder.Map(entityService.Query(), builder, filter, orderby, skip, top, include).ToListAsync();
        }

        public virtual async Task<TResponse> Get(int id, string include = null)
        {
            var keys = Keys;
            if (keys.Length == 0)
            {
                throw new InvalidOperationException(string.Format("keys not defined for {0}", typeof(TEntity).Name));
            }
            // Only the first key property is used: for key Id and id 5 the filter becomes "Id = 5"
            // with top 1, and no match returns null.
            return await entityService.Query().Map(builder, string.Format("{0} = {1}", keys[0].Name, id), top: 1, include: include).FirstOrDefaultAsync();
        }
        
        public virtual async Task<HttpResponseMessage> Post([FromBody]TEntity value)
        {
            await EntityService.CreateAsync(entityService, value);

            // Responds 200 with the same object that was passed in, after CreateAsync has run on
            // it.
            return Request.CreateResponse(HttpStatusCode.OK, value);
        }

        public virtual async Task<HttpResponseMessage> Put([FromBody]TEntity value)
        {
            await EntityService.UpdateAsync(entityService, value);

            return Request.CreateResponse(HttpStatusCode.OK, true);
        }

        public virtual async Task<int> Delete(string filter = null)
        {
            var queryable = entityService.Query();
            // A null filter leaves the query unfiltered, so the whole Query() set goes to
            // DeleteAsync, and the returned number comes from DeleteAsync.
            if (filter != null)
            {
                queryable = queryable.Where(builder, filter);
            }
            return await EntityService.DeleteAsync(entityService, queryable);
        }

        [HttpGet]
        public virtual async Task<int> Count(string filter = null)
        {
            var queryable = entityService.Query();
            if (filter != null)
            {
                queryable = queryable.Where(builder, filter);
            }
            // Follows the same filtering rule as Delete: with no filter, it counts every row
            // Query() returns.
            return await queryable.CountAsync();
        }

        [HttpGet]
        public virtual async Task<TResponse> Find(string filter, string include = null)
        {
            // Returns the first mapped match, or null when nothing matches; no top limit is passed
            // here.
            return await entityService.Query().Map(builder, filter, include: include).FirstOrDefaultAsync();
        }
    }
}
