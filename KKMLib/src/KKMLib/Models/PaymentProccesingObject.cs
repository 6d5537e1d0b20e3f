/*
 * Holds one payment's amount, return flag, send and payment statuses, last response and info text,
 * with every read and write done under one private lock. Callers replace the whole record with
 * Update, or change a single status with UpdatePaymentStatus or UpdateSendStatus. GetCloneData
 * gives a consistent snapshot in one locked step, whereas two separate getter calls can fall on
 * either side of an update.
 */
namespace KKMLib.Models
{
    using System;
    using KKMCommon.Messages;

    public class PaymentProccesingObject
    {
        private decimal Amount { get; set; }
        private Boolean IsReturn { get; set; }
        private EnumStatus PaymentStatus { get; set; }
        private EnumStatus SendStatus { get; set; }
        private ProcessPaymentResponse LastResponse { get; set; }
        private string Info { get; set; }
        /// <summary>
        /// Shared by all members; since the fields are private, every access goes through one of
        /// the locked methods below.
        /// </summary>
        private Object Lock = new Object();
        /// <summary>
        /// A default-built object has both statuses at Nothing, no response and an empty info
        /// string, while Update's defaults give Process statuses and a null info.
        /// </summary>
        public PaymentProccesingObject(decimal amount = 0, Boolean isReturn = false, EnumStatus sendStatus = EnumStatus.Nothing, EnumStatus paymentStatus = EnumStatus.Nothing, ProcessPaymentResponse response = null, string info = "")
        {
            this.Amount = amount;
            this.IsReturn = isReturn;
            this.SendStatus = sendStatus;
            this.PaymentStatus = paymentStatus;
            this.LastResponse = response;
            this.Info = info;
        }
        public string GetInfo()
        {
            lock (this.Lock)
            {
                return this.Info;
            }
        }
        public ProcessPaymentResponse GetLastResponse()
        {
            lock (this.Lock)
            {
                return this.LastResponse;
            }
        }
        public decimal GetAmount()
        {
            lock (this.Lock)
            {
                return this.Amount;
            }
        }
        public EnumStatus GetPaymentStatus()
        {
            lock (this.Lock)
            {
                return this.PaymentStatus;
            }
        }
        public Boolean GetIsReturn()
        {
            lock (this.Lock)
            {
                return this.IsReturn;
            }
        }
        public EnumStatus GetSendingStatus()
        {
            lock (this.Lock)
            {
                return this.SendStatus;
            }
        }
        /// <summary>
        /// Copies every field under the lock in one step; the response is rebuilt field by field,
        /// so the copy holds its own ProcessPaymentResponse instance rather than the stored one.
        /// </summary>
        public PaymentProccesingObject GetCloneData()
        {
            lock (this.Lock)
            {
                ProcessPaymentResponse response = null;
                if (this.LastResponse != null)
                    response = new ProcessPaymentResponse()
                    {
                        IsSuccess = this.LastResponse.IsSuccess,
                        Amount = this.LastResponse.Amount,
                        ErrorMessage = this.LastResponse?.ErrorMessage,
                        Check = this.LastResponse?.Check,
                        CardHash = this.LastResponse?.CardHash,
                        RNN = this.LastResponse?.RNN,
                        Info = this.LastResponse?.Info,
                        KkmId = this.LastResponse?.KkmId,
                    };
                return new PaymentProccesingObject(this.Amount, this.IsReturn, this.SendStatus, this.PaymentStatus, response, this.Info);
            }
        }
        /// <summary>
        /// Overwrites all six fields: leaving out info or a_response sets them to null, and leaving
        /// out the statuses sets both to Process.
        /// </summary>
        public void Update(decimal a_amount, Boolean a_isReturn, string info = null, EnumStatus a_sendStatus = EnumStatus.Process, EnumStatus a_paymentStatus = EnumStatus.Process, ProcessPaymentResponse a_response = null)
        {
            lock (this.Lock)
            {
                this.Amount = a_amount;
                this.Info = info;
                this.IsReturn = a_isReturn;
                this.SendStatus = a_sendStatus;
                this.PaymentStatus = a_paymentStatus;
                this.LastResponse = a_response;
            }
        }
        /// <summary>
        /// A null a_response leaves the previous LastResponse in place, so changing the status
        /// alone keeps the last answer.
        /// </summary>
        public void UpdatePaymentStatus(EnumStatus a_paymentStatus, ProcessPaymentResponse a_response = null)
        {
            lock (this.Lock)
            {
                this.PaymentStatus = a_paymentStatus;
                if (a_response != null)
                    this.LastResponse = a_response;
            }
        }
        public void UpdateSendStatus(EnumStatus a_sendStatus)
        {
            lock (this.Lock)
            {
                this.SendStatus = a_sendStatus;
            }
        }
    }
}
