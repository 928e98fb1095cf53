/*
 * Serves a relation between a target record, picked by targetId, and entities of another type.
 * Every action asks the relation-aware entity service for a query scoped to that target,
 * optionally narrowed by a predicate built from the filter string and by an include expression,
 * then shapes or counts it. Writes go through the static EntityService helpers, and Post reads the
 * new entity back through Find.
 */
using Selmelia.Data;
using Selmelia.Parsing;
using Selmelia.Validation;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Http;

namespace Selmelia.WebApi
{
    public class ManyToManyEntityApiController<TRelation, TEntity> : ApiController, IManyToManyApiController<TRelation, TEntity> where TRelation : class where TEntity : class
    {
        private IEntityService<TRelation, TEntity> entityService;
        private IExpressionBuilder<TEntity> builder;

        public ManyToManyEntityApiController(IEntityService<TRelation, TEntity> entityService)
        {
            this.entityService = entityService;
            builder = new ExpressionBuilder<TEntity>("x", null);
        }

        private PropertyInfo[] Keys
        {
            get { return typeof(TEntity).GetProperties().Where(x => x.GetCustomAttribute<KeyAttribute>() != null).ToArray(); }
        }
        public virtual async Task<ICollection<TEntity>> Get(int targetId, string filter = null, string orderby = null, int top = -1, int skip = -1, string include = null, bool distint = false)
        {
            // The "distint" flag chooses between TargetOperation.Distinct and TargetOperation.All,
            // and the include string is turned into an expression for the query instead of being
            // passed to Map.
            var op = distint ? TargetOperation.Distinct : TargetOperation.All;
            var includeExpression = include != null ? builder.Include(include) : null;
            return await Parsing.ExpressionBuilder.Map<TEntity>(entityService.Query(targetId, null, op, includeExpression), builder, filter, orderby, skip, top).ToListAsync();
        }
        public virtual async Task<HttpResponseMessage> Post(int targetId, [FromBody]TEntity value)
        {
            if (Keys.Length == 0)
            { 
                throw new InvalidOperationException(string.Format("keys not defined for {0}", typeof(TEntity).Name));
            }
            await EntityService.AddAsync(entityService, targetId, value);
            // The first [Key] property must hold an int, or the cast throws; its value is read
            // after AddAsync and builds a filter such as "Id = 7" for the read-back.
            int id = (int)Keys[0].GetValue(value);
            return Request.CreateResponse(HttpStatusCode.OK, await Find(targetId, $"{Keys[0].Name} = {id}"));
        }

        public virtual async Task<int> Delete(int targetId, string filter = null)
        {
            // A null filter passes a null predicate, so only the target scope applies.
            return await EntityService.DeleteAsync(entityService, targetId, filter != null ? builder.Where(filter) : null);
        }

        [HttpGet]
        public virtual async Task<int> Count(int targetId, string filter = null, bool distint = false)
        {
            return await entityService.Query(targetId, filter != null ? builder.Where(filter) : null, distint ? TargetOperation.Distinct : TargetOperation.All).CountAsync();
        }

        [HttpGet]
        public virtual async Task<TEntity> Find(int targetId, string filter, string include = null)
        {
            var includeExpression = include != null ? builder.Include(include) : null;
            // Always queries with TargetOperation.All and returns the first match, or null.
            return await Parsing.ExpressionBuilder.Map<TEntity>(entityService.Query(targetId, filter != null ? builder.Where(filter) : null, TargetOperation.All, includeExpression), builder).FirstOrDefaultAsync();
        }
    }
}
