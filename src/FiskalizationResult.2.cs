/*
 * Holds the outcome of fiscalizing one order: its uuid, a success flag, a comment, and payment and
 * split details.
 */
using Resto.Front.Api.MineNor.Models;

public class FiskalizationResult
{
	public string order_uuid { get; set; }

	public bool fiscalized { get; set; }

	public string comment { get; set; }

	public FiscalNotificationPaymentInfo payment_info { get; set; }

	public SplitInfo split_info { get; set; }
}
