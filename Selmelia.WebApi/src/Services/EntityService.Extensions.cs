/*
 * Runs writes through an entity service: validate, stage the change in a repository of the
 * service's unit of work, then save. The one-type overloads act on a whole entity set. The
 * two-type overloads act on the collection that links one TRelation row to TEntity rows. Linked
 * loads that row with its collection included, so adds and removes change the loaded collection,
 * and the save writes the link. Collection and Target are shared with EntityService<TRelation,
 * TEntity>.Query.
 */
using Selmelia.Data;
using Selmelia.Parsing;
using Selmelia.WebApi.Validation;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using ValidationException = Selmelia.Validation.ValidationException;
using ValidationResult = Selmelia.WebApi.Validation.ValidationResult;

namespace Selmelia.WebApi
{
    /// <summary>
    /// Changes made through an entity service: each stages its work in the unit of work's
    /// repositories, then saves.
    /// </summary>
    public static class EntityService
    {
        public static Task<int> CreateAsync<TEntity>(this IEntityService<TEntity> service, TEntity value) where TEntity : class
        {
            // Validate throws before anything is staged, so an invalid value leaves the unit of
            // work untouched.
            Validate(value);
            service.UnitOfWork.GetRepository<TEntity>().Create(value);
            // The result is the number of rows the save wrote.
            return service.UnitOfWork.SaveChangesAsync();
        }

        public static Task<int> UpdateAsync<TEntity>(this IEntityService<TEntity> service, TEntity value) where TEntity : class
        {
            Validate(value);
            service.UnitOfWork.GetRepository<TEntity>().Update(value);
            return service.UnitOfWork.SaveChangesAsync();
        }

        /// <summary>
        /// Deletes the entities of the query and answers how many they were.
        /// </summary>
        public static async Task<int> DeleteAsync<TEntity>(this IEntityService<TEntity> service, IQueryable<TEntity> query) where TEntity : class
        {
            // Entities are loaded before deleting, so the count comes from the list; no match
            // gives 0 and a save with nothing staged.
            List<TEntity> entities = await query.ToListAsync();
            service.UnitOfWork.GetRepository<TEntity>().Delete(entities);
            await service.UnitOfWork.SaveChangesAsync();
            return entities.Count;
        }

        /// <summary>
        /// Links value to the target, creating it first when its key is not in the database yet.
        /// </summary>
        public static async Task<int> AddAsync<TRelation, TEntity>(this IEntityService<TRelation, TEntity> service, int targetId, TEntity value) where TRelation : class where TEntity : class
        {
            ICollection<TEntity> linked = Linked(service, targetId);
            IRepository<TEntity> repository = service.UnitOfWork.GetRepository<TEntity>();
            // A value whose key matches an existing row is linked as it is, without validation;
            // otherwise it is validated and created.
            TEntity entity = repository.Find(ExpressionBuilder.Key(typeof(TEntity)).GetValue(value));
            if (entity == null)
            {
                Validate(value);
                entity = repository.Create(value);
            }
            // Adding to the loaded collection stages the link row, and the save writes it.
            linked.Add(entity);
            return await service.UnitOfWork.SaveChangesAsync();
        }

        /// <summary>
        /// Unlinks the entities that match the filter, all of them when it is null, and answers how many
        /// they were; the entities themselves stay.
        /// </summary>
        public static async Task<int> DeleteAsync<TRelation, TEntity>(this IEntityService<TRelation, TEntity> service, int targetId, Expression<Func<TEntity, bool>> filter) where TRelation : class where TEntity : class
        {
            ICollection<TEntity> linked = Linked(service, targetId);
            // The filter runs in memory over the loaded collection through AsQueryable, not in the
            // database.
            List<TEntity> entities = filter == null ? linked.ToList() : linked.AsQueryable().Where(filter).ToList();
            foreach (TEntity entity in entities)
            {
                // Remove only ends the link; the entity rows are not deleted.
                linked.Remove(entity);
            }
            await service.UnitOfWork.SaveChangesAsync();
            return entities.Count;
        }

        internal static PropertyInfo Collection<TRelation, TEntity>()
        {
            // The first property typed as a sequence of TEntity; for Tag and Product this is
            // Tag.Products. First throws when there is none.
            return typeof(TRelation).GetProperties().First(x => typeof(IEnumerable<TEntity>).IsAssignableFrom(x.PropertyType));
        }

        internal static Expression<Func<TRelation, bool>> Target<TRelation>(int targetId)
        {
            // For a Tag with key 3 the text is "Id = 3"; Dynamic LINQ reads "=" as equality.
            return new ExpressionBuilder<TRelation>("x", null).Where($"{ExpressionBuilder.Key(typeof(TRelation)).Name} = {targetId}");
        }

        private static ICollection<TEntity> Linked<TRelation, TEntity>(IEntityService<TRelation, TEntity> service, int targetId) where TRelation : class where TEntity : class
        {
            PropertyInfo collection = Collection<TRelation, TEntity>();
            // The include makes the collection come loaded with the target.
            TRelation target = service.UnitOfWork.GetRepository<TRelation>().Find(Target<TRelation>(targetId), new ExpressionBuilder<TRelation>("x", null).Include(collection.Name));
            // The cast needs the property's value to be an ICollection<TEntity>.
            return (ICollection<TEntity>)collection.GetValue(target);
        }

        private static void Validate(object value)
        {
            var results = new List<System.ComponentModel.DataAnnotations.ValidationResult>();
            // Passing true checks every validation attribute, not only [Required].
            if (!Validator.TryValidateObject(value, new ValidationContext(value), results, true))
            {
                var result = new ValidationResult();
                // Each error is spread over its member names and grouped per member, with the
                // messages joined by CRLF; a Product without a Name gives one member, "Name".
                // Errors naming no member drop out.
                result.Members.AddRange(results.SelectMany(x => x.MemberNames, (x, member) => new { member, x.ErrorMessage })
                    .GroupBy(x => x.member, x => x.ErrorMessage)
                    .Select(x => new MemberValidationResult { Member = x.Key, ErrorMessage = string.Join("\r\n", x) }));
                // The result's own ErrorMessage stays null; only Members carries the errors.
                throw new ValidationException(result);
            }
        }
    }
}
