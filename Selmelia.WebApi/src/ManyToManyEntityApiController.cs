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
        private IEntityService<TRelation, TEntity> bu;
        private IExpressionBuilder<TEntity> eb;

        public ManyToManyEntityApiController(IEntityService<TRelation, TEntity> bu)
        {
            this.bu = bu;
            eb = new ExpressionBuilder<TEntity>("x", null);
        }

        private System.Reflection.PropertyInfo[] Keys
        {
            get { return typeof(TEntity).GetProperties().Where(x => x.GetCustomAttribute<KeyAttribute>() != null).ToArray(); }
        }
        public virtual async Task<ICollection<TEntity>> Get(int targetId, string filter = null, string orderby = null, int top = -1, int skip = -1, string include = null, bool distint = false)
        {
            var op = distint ? TargetOperation.Distinct : TargetOperation.All;
            var includeExpression = include != null ? (Expression<Func<TEntity, object>>[])eb.Include(include) : null;
            var list = await Parsing.ExpressionBuilder.Map<TEntity>(bu.Query(targetId, null, op, includeExpression), eb, filter, orderby, skip, top).ToListAsync();
            return list;
        }
        public virtual async Task<HttpResponseMessage> Post(int targetId, [FromBody]TEntity value)
        {
            if (Keys.Length == 0)
            { 
                throw new InvalidOperationException(string.Format("keys not defined for {0}", typeof(TEntity).Name));
            }
            var result = await EntityService.AddAsync(bu, targetId, value);
            int id = (int)Keys[0].GetValue(value);
            return Request.CreateResponse(HttpStatusCode.OK, await Find(targetId, $"{Keys[0].Name} = {id}"));
        }

        public virtual async Task<int> Delete(int targetId, string filter = null)
        {
            var response = await EntityService.DeleteAsync(bu, targetId, filter != null ? eb.Where(filter) : null);
            return response;
        }

        [HttpGet]
        public virtual async Task<int> Count(int targetId, string filter = null, bool distint = false)
        {
            var response = await bu.Query(targetId, filter != null ? eb.Where(filter) : null, distint ? TargetOperation.Distinct : TargetOperation.All).CountAsync();
            return response;
        }

        [HttpGet]
        public virtual async Task<TEntity> Find(int targetId, string filter, string include = null)
        {
            var includeExpression = include != null ? (Expression<Func<TEntity, object>>[])eb.Include(include) : null;
            var response = await Parsing.ExpressionBuilder.Map<TEntity>(bu.Query(targetId, filter != null ? eb.Where(filter) : null, TargetOperation.All, includeExpression), eb).FirstOrDefaultAsync();
            return response;
        }
    }
}
