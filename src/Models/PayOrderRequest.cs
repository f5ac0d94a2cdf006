/*
 * Models for a pay request and for split-bill data. JsonProperty maps SplitInfo and SplitChild to
 * snake_case keys that state whether an order was split and give each child's uuid, amount,
 * fiscalized flag and comment.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;


namespace Resto.Front.Api.MineNor.Models
{
    /// <summary>
    /// Has no JsonProperty attribute, so the JSON key is the property name OrderId.
    /// </summary>
    internal class PayOrderRequest
    {
        public Guid OrderId { get; set; }
    }
    #region Расщепление счёта
    public class SplitInfo
    {
        [JsonProperty("is_split")]
        public bool IsSplit { get; set; }

        [JsonProperty("children")]
        public List<SplitChild> Children { get; set; }
    }

    public class SplitChild
    {
        [JsonProperty("order_uuid")]
        public string OrderUuid { get; set; }

        [JsonProperty("amount")]
        public decimal Amount { get; set; }

        [JsonProperty("fiscalized")]
        public bool Fiscalized { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }
    }
    #endregion
}
