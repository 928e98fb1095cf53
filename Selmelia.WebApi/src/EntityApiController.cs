/*
 * A generic REST controller for one entity type. Reads take a query from the injected service and
 * narrow it with filter, order, paging and include strings parsed by one ExpressionBuilder,
 * created per controller with parameter name "x" and shared by all actions. Each query then runs
 * through Entity Framework's async extensions. Writes go through the static EntityService helpers.
 */
using Selmelia.Parsing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Http;
using System.Data.Entity;


namespace Selmelia.WebApi
{
    public class EntityApiController<TEntity> : ApiController, IEntityApiController<TEntity>
        where TEntity : class
    {
        private IEntityService<TEntity> entityService;
        private ExpressionBuilder<TEntity> builder;

        public EntityApiController(IEntityService<TEntity> entityService)
        {
            this.entityService = entityService;
            this.builder = new ExpressionBuilder<TEntity>("x", null);
        }

        /// <summary>
        /// This is computed by reflection on every access and returns the public instance
        /// properties marked [Key]. Get(int) uses only the first one, so a composite key is matched
        /// on a single property.
        /// </summary>
        private PropertyInfo[] Keys =>
            typeof(TEntity).GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(x => x.GetCustomAttribute<System.ComponentModel.DataAnnotations.KeyAttribute>() != null).ToArray();


        /// <summary>
        /// Both paging values default to -1. Note that Map takes skip before top, the reverse of
        /// this signature.
        /// </summary>
        public virtual async Task<ICollection<TEntity>> Get(string filter = null, string orderby = null, int top = -1, int skip = -1, string include = null)
        { 
            // Without an include string, Query is given null rather than an empty array.
            Expression<Func<TEntity, object>>[] includes = include != null ? builder.Include(include) : null;
            return await ExpressionBuilder.Map(entityService.Query(includes), builder, filter, orderby, skip, top).ToListAsync();
        }

        public virtual async Task<TEntity> Get(int id, string include = null)
        {
            PropertyInfo[] keys = Keys;
            if (keys.Length == 0)
            {
                throw new InvalidOperationException($"keys not defined for {typeof(TEntity).Name}");
            }
            Expression<Func<TEntity, object>>[] includes = include != null ? builder.Include(include) : null;
            // The key lookup becomes a filter string: for a key property Id and id 5 the filter is
            // "Id = 5", with no ordering, skip -1 and top 1.
            return await ExpressionBuilder.Map(entityService.Query(includes), builder, $"{keys[0].Name} = {id}", null, -1, 1).FirstOrDefaultAsync();
        }

        public virtual async Task<HttpResponseMessage> Post([FromBody] TEntity value)
        {
            await EntityService.CreateAsync(entityService, value);
            return Request.CreateResponse(HttpStatusCode.OK, value);
        }

        public virtual async Task<HttpResponseMessage> Put([FromBody] TEntity value)
        {
            await EntityService.UpdateAsync(entityService, value);
            return Request.CreateResponse(HttpStatusCode.OK, true);
        }

        /// <summary>
        /// With no filter, DeleteAsync receives the unfiltered query over the whole entity set. The
        /// result is the int it returns.
        /// </summary>
        public virtual async Task<int> Delete(string filter = null)
        {
            var query = entityService.Query(null);
            if (filter != null)
            {
                query = ExpressionBuilder.Where(query, builder, filter);
            }
            return await EntityService.DeleteAsync(entityService, query);
        }

        /// <summary>
        /// Web API infers the HTTP verb only from action names that start with one (Get, Post and
        /// so on), so Count and Find need an explicit [HttpGet].
        /// </summary>
        [HttpGet]
        public virtual async Task<int> Count(string filter = null)
        {
            var query = entityService.Query(null);
            if (filter != null)
            {
                query = ExpressionBuilder.Where(query, builder, filter);
            }
            return await query.CountAsync();
        }

        [HttpGet]
        public virtual async Task<TEntity> Find(string filter, string include = null)
        {
            Expression<Func<TEntity, object>>[] includes = include != null ? builder.Include(include) : null;
            // With no ordering and no paging, the first match depends on the store's own order.
            return await ExpressionBuilder.Map(entityService.Query(includes), builder, filter, null, -1, -1).FirstOrDefaultAsync();
        }
    }
}
