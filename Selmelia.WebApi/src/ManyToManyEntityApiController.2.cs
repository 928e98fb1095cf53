/*
 * Implements the three-parameter many-to-many controller over an IEntityService keyed by target
 * id. A single ExpressionBuilder, made in the constructor, turns the filter strings into
 * predicates. Reads go through entityService.Query, which takes an optional predicate and a
 * TargetOperation picked by the distint flag, and ExpressionBuilder.Map then applies ordering,
 * paging and include and projects the result to TResponse. Post adds the entity, then reloads it
 * through Find using its first [Key] property.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Http;
using System;
using System.ComponentModel.DataAnnotations;
using Selmelia.Parsing;
using Selmelia.Data;
using System.Data.Entity;

namespace Selmelia.WebApi
{
    public class ManyToManyEntityApiController<TRelation, TEntity, TResponse> : ApiController, IManyToManyApiController<TRelation, TEntity, TResponse> where TEntity : class where TRelation : class where TResponse : class
    {
        private IEntityService<TRelation, TEntity> entityService;
        private ExpressionBuilder<TEntity, TResponse> builder;
        public ManyToManyEntityApiController(IEntityService<TRelation, TEntity> entityService)
        {
            this.entityService = entityService;
            this.builder = new ExpressionBuilder<TEntity, TResponse>("x", null);
        }

        /// <summary>
        /// Recomputed by reflection on each access; only public instance properties carrying [Key]
        /// are returned.
        /// </summary>
        PropertyInfo[] Keys { get { return typeof(TEntity).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(x => x.GetCustomAttribute<KeyAttribute>() != null).ToArray(); } }

        public virtual async Task<ICollection<TResponse>> Get(int targetId, string filter = null, string orderby = null, int top = -1, int skip = -1, string include = null, bool distint = false)
        {
            // Here the filter string goes to Map rather than to Query, which receives a null
            // predicate.
            return await ExpressionBuilder.Map(entityService.Query(targetId, null, distint ? TargetOperation.Distinct : TargetOperation.All), builder, filter, orderby, skip, top, include).ToListAsync();
        }

        public virtual async Task<HttpResponseMessage> Post(int targetId, [FromBody] TEntity value)
        {
            var keys = Keys;

            if (keys.Length == 0)
                throw new InvalidOperationException($"keys not defined for {typeof(TEntity).Name}");

            await entityService.AddAsync(targetId, value);

            // The key is read after AddAsync returns and is unboxed as int, so a key of any other
            // type throws InvalidCastException; for a key Id holding 7 the reload filter is "Id =
            // 7".
            var id = (int)keys[0].GetValue(value);
            var result = await Find(targetId, $"{keys[0].Name} = {id}");

            return Request.CreateResponse(HttpStatusCode.OK, result);
        }

        public virtual async Task<int> Delete(int targetId, string filter = null)
        {
            // A null filter sends a null predicate to the service.
            return await entityService.DeleteAsync(targetId, filter != null ? builder.Where(filter) : null);
        }

        [HttpGet]
        public virtual async Task<int> Count(int targetId, string filter = null, bool distint = false)
        {
            return await entityService.Query(targetId, filter != null ? builder.Where(filter) : null, distint ? TargetOperation.Distinct : TargetOperation.All).CountAsync();
        }

        [HttpGet]
        public virtual async Task<TResponse> Find(int targetId, string filter, string include = null)
        {
            // Returns null when nothing matches, because FirstOrDefaultAsync yields the default
            // value for an empty result.
            return await ExpressionBuilder.Map(entityService.Query(targetId, filter != null ? builder.Where(filter) : null, TargetOperation.All), builder, null, null, -1, -1, include).FirstOrDefaultAsync();
        }
    }
}
