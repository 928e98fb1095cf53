/*
 * The product data a response sends back; Tags and Version are left out.
 */
using Shop.Models;

namespace Shop.Responses
{
    public class ProductResponse
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public decimal Price { get; set; }

        /// <summary>
        /// Filled only when the request's include names Category.
        /// </summary>
        public Category Category { get; set; }
    }
}
