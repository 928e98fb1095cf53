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
        private IEntityService<TEntity> bu;
        private ExpressionBuilder<TEntity, TResponse> eb;

        public EntityApiController(IEntityService<TEntity> bu)
        {
            this.bu = bu;
            eb = new ExpressionBuilder<TEntity, TResponse>("x", null);
        }

        private System.Reflection.PropertyInfo[] Keys
        {
            get { return typeof(TEntity).GetProperties().Where(x => x.GetCustomAttribute<KeyAttribute>() != null).ToArray(); }
        }

        public virtual async Task<ICollection<TResponse>> Get(string filter = null, string orderby = null, int top = -1, int skip = -1, string include = null)
        {
            return await Parsing.ExpressionBuilder.Map(bu.Query(), eb, filter, orderby, skip, top, include).ToListAsync();
        }

        public virtual async Task<TResponse> Get(int id, string include = null)
        {
            var keys = Keys;
            if (keys.Length == 0)
            {
                throw new InvalidOperationException(string.Format("keys not defined for {0}", typeof(TEntity).Name));
            }
            var response = await bu.Query().Map(eb, string.Format("{0} = {1}", keys[0].Name, id), top: 1, include: include).FirstOrDefaultAsync();
            return response;
        }
        
        public virtual async Task<HttpResponseMessage> Post([FromBody]TEntity value)
        {
            await EntityService.CreateAsync(bu, value);

            return Request.CreateResponse(HttpStatusCode.OK, value);
        }

        public virtual async Task<HttpResponseMessage> Put([FromBody]TEntity value)
        {
            await EntityService.UpdateAsync(bu, value);

            return Request.CreateResponse(HttpStatusCode.OK, true);
        }

        public virtual async Task<int> Delete(string filter = null)
        {
            var queryable = bu.Query();
            if (filter != null)
            {
                queryable = queryable.Where(eb, filter);
            }
            var response = await EntityService.DeleteAsync(bu, queryable);
            return response;
        }

        [HttpGet]
        public virtual async Task<int> Count(string filter = null)
        {
            var queryable = bu.Query();
            if (filter != null)
            {
                queryable = queryable.Where(eb, filter);
            }
            var response = await queryable.CountAsync();
            return response;
        }

        [HttpGet]
        public virtual async Task<TResponse> Find(string filter, string include = null)
        {
            var response = await bu.Query().Map(eb, filter, include: include).FirstOrDefaultAsync();
            return response;
        }
    }
}
