/*
 * Holds a transfer reply: client request, client and account ids, creation and update times, a
 * status string, optional profile and merchant transfer ids, a merchant quote id and target
 * account id, PixProvider and EFxProvider values, and an error code and description.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace obrono.lib.helpers.Models.Response.ZenvaTia
{
    public class TransferResponse
    {
        public string ClientRequestId { get; set; }
        public string ClientId { get; set; }
        public string AccountId { get; set; }
        public DateTime CreatedTimestamp { get; set; }
        public DateTime UpdatedTimestamp { get; set; }
        public string Status { get; set; }
        public int? ProfileId { get; set; }
        public string MerchantTransferQuoteId { get; set; }
        public int MerchantTargetAccountId { get; set; }
        public int? MerchantTransferId { get; set; }
        public string PixProvider { get; set; }
        public string EFxProvider { get; set; }
        public string ErrorDescription { get; set; }
        public string ErrorCode { get; set; }
    }
}
