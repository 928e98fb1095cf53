/*
 * A product with a price, an optional category and a many-to-many set of tags. Name is required,
 * so validation rejects a product without one.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Shop.Models
{
    public class Product
    {
        [Key]
        public int Id { get; set; }

        [Required]
        public string Name { get; set; }

        public decimal Price { get; set; }

        /// <summary>
        /// Nullable, so a product can have no category, as Bread does in the tests.
        /// </summary>
        public int? CategoryId { get; set; }

        public Category Category { get; set; }

        public ICollection<Tag> Tags { get; set; }

        /// <summary>
        /// EF6 adds the original Version to each update's WHERE clause for this entity.
        /// </summary>
        [ConcurrencyCheck]
        public int Version { get; set; }
    }
}
