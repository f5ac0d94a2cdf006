/*
 * Order holds a table's order with its status, totals, item lines, waiter and classificators.
 * Order<T> wraps any payload. Order<T, TError> adds an error beside that payload.
 */
using Resto.Front.Api.MineNor.Enums;
using System.Collections.Generic;

namespace Resto.Front.Api.MineNor.Models
{
    public class Order
    {
        public string table_id { get; set; }

        public string order_uuid { get; set; }

        public string inner_order_id { get; set; }

        public State status { get; set; }

        /// <summary>
        /// amount, amount_total and discount_val are decimal, so money adds up without binary
        /// rounding.
        /// </summary>
        public decimal amount { get; set; }

        public decimal amount_total { get; set; }

        public decimal discount_val { get; set; }

        public List<Item> items { get; set; }

        public string waiter_id { get; set; }

        public string waiter_name { get; set; }

        public string pos_order_type { get; set; }

        public string tips_link { get; set; }

        public string parent_order_uuid { get; set; }

        public List<Classificator> classificators { get; set; }
    }

    /// <summary>
    /// Reply body that carries its orders in payload.
    /// </summary>
    public class Order<T>
    {
        public T payload { get; set; }
    }

    public class Order<T, TError> : Order<T>
    {
        /// <summary>
        /// There is no parameterless constructor, so Newtonsoft builds this type through this
        /// constructor. It matches the parameters payload and error by name.
        /// </summary>
        public Order(T payload, TError error)
        {
            this.payload = payload;
            this.error = error;
        }

        public TError error { get; set; }
    }
}
