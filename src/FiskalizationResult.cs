/*
 * Holds an order's fiscalization outcome: its uuid, a success flag, and optional comment, payment
 * and split details.
 */
using Resto.Front.Api.MineNor.Models;

namespace Resto.Front.Api.MineNor
{
    public class FiskalizationResult
    {
        public string order_uuid { get; set; }
        public bool fiscalized { get; set; }
        public string? comment { get; set; }
        public FiscalNotificationPaymentInfo? payment_info { get; set; }
        public SplitInfo? split_info { get; set; }
    }
}
