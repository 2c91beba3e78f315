// Stand-in for the store application's CommerceBuilder library (CommerceBuilder.Payments):
// only the members that the payment provider calls, with the behaviour its calls need.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.UI;
using CommerceBuilder.Orders;
using CommerceBuilder.Utility;

namespace CommerceBuilder.Payments
{
	[Flags]
	public enum SupportedTransactions { None = 0, Authorize = 1, AuthorizeCapture = 2, Capture = 4, PartialCapture = 8, Refund = 16, PartialRefund = 32, Void = 64, AuthorizeNext = 128 }

	public enum CommunicationDirection { ApplicationToGateway, GatewayToApplication }

	public enum TransactionType { Authorize, AuthorizeCapture, Capture, Refund, Void }

	public enum TransactionStatus { Successful, Failed, Pending }

	public enum PaymentProcessingType { Normal, Recurring }

	public enum PaymentInstrumentType { Undefined, VisaCard, MasterCard, Discover, AmericanExpress, JCB, DinersClub, ElectronicCheck, PayPal }

	/// <summary>
	/// The base of every payment gateway plug-in that the store loads.
	/// </summary>
	public abstract class PaymentProviderBase
	{
		public int PaymentGatewayId { get; set; }
		public bool UseDebugMode { get; set; }

		public abstract string Name { get; }
		public abstract string Version { get; }
		public abstract string Description { get; }
		public abstract string ConfigReference { get; }
		public abstract SupportedTransactions SupportedTransactions { get; }
		public abstract string GetLogoUrl(ClientScriptManager cs);
		public abstract void BuildConfigForm(Control parentControl);
		public abstract Transaction DoAuthorize(AuthorizeTransactionRequest authorizeRequest);
		public abstract AuthorizeNextTransactionResponse DoAuthorizeNext(AuthorizeNextTransactionRequest authorizeNextRequest);
		public abstract Transaction DoCapture(CaptureTransactionRequest captureRequest);
		public abstract Transaction DoRefund(RefundTransactionRequest creditRequest);
		public abstract Transaction DoVoid(VoidTransactionRequest voidRequest);
		public abstract GetCustomerProfileResponse DoGetCustomerProfile(GetCustomerProfileRequest request);
		public abstract GetCustomerProfileIdsResponse DoGetCustomerProfileIds(GetCustomerProfileIdsRequest request);
		public abstract CreateCustomerProfileResponse DoCreateCustomerProfile(CreateCustomerProfileRequest request);
		public abstract UpdateCustomerProfileResponse DoUpdateCustomerProfile(UpdateCustomerProfileRequest request);
		public abstract DeleteCustomerProfileResponse DoDeleteCustomerProfile(DeleteCustomerProfileRequest request);
		public abstract GetPaymentProfileResponse DoGetPaymentProfile(GetPaymentProfileRequest request);
		public abstract CreatePaymentProfileResponse DoCreatePaymentProfile(CreatePaymentProfileRequest request);
		public abstract UpdatePaymentProfileResponse DoUpdatePaymentProfile(UpdatePaymentProfileRequest request);
		public abstract DeletePaymentProfileResponse DoDeletePaymentProfile(DeletePaymentProfileRequest request);
		public abstract ValidatePaymentProfileResponse DoValidatePaymentProfile(ValidatePaymentProfileRequest request);

		public virtual void Initialize(int paymentGatewayId, IDictionary<string, string> configurationData)
		{
			this.PaymentGatewayId = paymentGatewayId;
			if (configurationData.ContainsKey("UseDebugMode")) this.UseDebugMode = AlwaysConvert.ToBool(configurationData["UseDebugMode"], false);
		}

		/// <summary>
		/// The debug log of a gateway: App_Data/Logs/{providerName}.log beside the application.
		/// </summary>
		public static string GetLogFile(string providerName)
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "Logs", providerName + ".log");
		}

		/// <summary>
		/// Appends a message to the gateway's debug log, with each key of the replacements replaced by its value.
		/// </summary>
		protected void RecordCommunication(string providerName, CommunicationDirection direction, string message, Dictionary<string, string> replacements)
		{
			if (replacements != null)
			{
				foreach (KeyValuePair<string, string> replacement in replacements)
				{
					if (!string.IsNullOrEmpty(replacement.Key)) message = message.Replace(replacement.Key, replacement.Value);
				}
			}
			string logFile = GetLogFile(providerName);
			Directory.CreateDirectory(Path.GetDirectoryName(logFile));
			File.AppendAllText(logFile, string.Format("{0:O} {1}{2}{3}{2}", LocaleHelper.LocalNow, direction, Environment.NewLine, message));
		}

		/// <summary>
		/// Masks all but the last four characters of the given number.
		/// </summary>
		protected string MakeReferenceNumber(string number)
		{
			if (string.IsNullOrEmpty(number) || number.Length <= 4) return number;
			return new string('x', number.Length - 4) + number.Substring(number.Length - 4);
		}
	}

	public class Transaction
	{
		public int PaymentGatewayId { get; set; }
		public TransactionType TransactionType { get; set; }
		public TransactionStatus TransactionStatus { get; set; }
		public string ResponseCode { get; set; }
		public string ResponseMessage { get; set; }
		public decimal Amount { get; set; }
		public string ProviderTransactionId { get; set; }
		public string AuthorizationCode { get; set; }
		public string AVSResultCode { get; set; }
		public string CVVResultCode { get; set; }
		public string CAVResultCode { get; set; }
		public DateTime TransactionDate { get; set; }
		public string RemoteIP { get; set; }

		public static Transaction CreateErrorTransaction(int paymentGatewayId, TransactionRequest request, string responseCode, string responseMessage)
		{
			return CreateErrorTransaction(paymentGatewayId, request.TransactionType, request.Amount, responseCode, responseMessage, request.RemoteIP);
		}

		public static Transaction CreateErrorTransaction(int paymentGatewayId, TransactionType transactionType, decimal amount, string responseCode, string responseMessage, string remoteIP)
		{
			return new Transaction { PaymentGatewayId = paymentGatewayId, TransactionType = transactionType, TransactionStatus = TransactionStatus.Failed, Amount = amount, ResponseCode = responseCode, ResponseMessage = responseMessage, RemoteIP = remoteIP, TransactionDate = LocaleHelper.LocalNow };
		}
	}

	/// <summary>
	/// What the transaction requests share: the amount, the shopper's address and the type of transaction asked for.
	/// </summary>
	public abstract class TransactionRequest
	{
		public decimal Amount { get; set; }
		public string RemoteIP { get; set; }
		public abstract TransactionType TransactionType { get; }
	}

	public class AuthorizeTransactionRequest : TransactionRequest
	{
		public AuthorizeTransactionRequest(Payment payment, string remoteIP)
		{
			this.Payment = payment;
			this.Amount = payment.Amount;
			this.RemoteIP = remoteIP;
		}
		public Payment Payment { get; set; }
		public bool Capture { get; set; }
		public override TransactionType TransactionType { get { return Capture ? TransactionType.AuthorizeCapture : TransactionType.Authorize; } }
	}

	public class AuthorizeNextTransactionRequest
	{
		public Payment Payment { get; set; }
		public Subscription Subscription { get; set; }
		public bool Capture { get; set; }
		public string RemoteIP { get; set; }
	}

	public class AuthorizeNextTransactionResponse
	{
		public AuthorizeNextTransactionResponse(Transaction transaction) { this.Transaction = transaction; }
		public Transaction Transaction { get; private set; }
		public PaymentProcessingType PaymentProcessingType { get; set; }
	}

	public class CaptureTransactionRequest : TransactionRequest
	{
		public Transaction AuthorizeTransaction { get; set; }
		public override TransactionType TransactionType { get { return TransactionType.Capture; } }
	}

	public class VoidTransactionRequest : TransactionRequest
	{
		public Payment Payment { get; set; }
		public Transaction AuthorizeTransaction { get; set; }
		public override TransactionType TransactionType { get { return TransactionType.Void; } }
	}

	public class RefundTransactionRequest : TransactionRequest
	{
		public Payment Payment { get; set; }
		public Transaction CaptureTransaction { get; set; }
		public string CardNumber { get; set; }
		public string ExpirationMonth { get; set; }
		public string ExpirationYear { get; set; }
		public override TransactionType TransactionType { get { return TransactionType.Refund; } }
	}

	public class GetCustomerProfileRequest { public string CustomerProfileId { get; set; } }
	public class DeleteCustomerProfileRequest { public string CustomerProfileId { get; set; } }
	public class GetCustomerProfileIdsRequest { }

	public class CreateCustomerProfileRequest
	{
		public Users.User User { get; set; }
		public bool CreatePaymentProfile { get; set; }
		public PaymentInstrumentData PaymentInstrumentData { get; set; }
	}

	public class UpdateCustomerProfileRequest
	{
		public string CustomerProfileId { get; set; }
		public Users.User User { get; set; }
	}

	public class GetPaymentProfileRequest
	{
		public string CustomerProfileId { get; set; }
		public string PaymentProfileId { get; set; }
	}

	public class DeletePaymentProfileRequest
	{
		public string CustomerProfileId { get; set; }
		public string PaymentProfileId { get; set; }
	}

	public class CreatePaymentProfileRequest
	{
		public string CustomerProfileId { get; set; }
		public PaymentInstrumentData PaymentInstrumentData { get; set; }
		public bool ValidateProfile { get; set; }
	}

	public class UpdatePaymentProfileRequest
	{
		public string CustomerProfileId { get; set; }
		public string PaymentProfileId { get; set; }
		public PaymentInstrumentData PaymentInstrumentData { get; set; }
	}

	public class ValidatePaymentProfileRequest
	{
		public string CustomerProfileId { get; set; }
		public string PaymentProfileId { get; set; }
		public string CardCode { get; set; }
	}

	/// <summary>
	/// The outcome of a profile request: whether it succeeded, and the gateway's code and message.
	/// </summary>
	public abstract class ProfileResponse
	{
		protected ProfileResponse(bool successful, string responseCode, string responseMessage)
		{
			this.Successful = successful;
			this.ResponseCode = responseCode;
			this.ResponseMessage = responseMessage;
		}
		public bool Successful { get; private set; }
		public string ResponseCode { get; private set; }
		public string ResponseMessage { get; private set; }
	}

	public class GetCustomerProfileResponse : ProfileResponse
	{
		public GetCustomerProfileResponse(bool successful, string responseCode, string responseMessage) : base(successful, responseCode, responseMessage) { }
		public string CustomerProfileId { get; set; }
		public string Email { get; set; }
		public string Description { get; set; }
	}

	public class GetCustomerProfileIdsResponse : ProfileResponse
	{
		public GetCustomerProfileIdsResponse(bool successful, string responseCode, string responseMessage) : base(successful, responseCode, responseMessage) { }
		public List<string> CustomerIds { get; set; }
	}

	public class CreateCustomerProfileResponse : ProfileResponse
	{
		public CreateCustomerProfileResponse(bool successful, string responseCode, string responseMessage) : base(successful, responseCode, responseMessage) { }
		public string CustomerProfileId { get; set; }
		public string PaymentProfileId { get; set; }
	}

	public class UpdateCustomerProfileResponse : ProfileResponse
	{
		public UpdateCustomerProfileResponse(bool successful, string responseCode, string responseMessage) : base(successful, responseCode, responseMessage) { }
	}

	public class DeleteCustomerProfileResponse : ProfileResponse
	{
		public DeleteCustomerProfileResponse(bool successful, string responseCode, string responseMessage) : base(successful, responseCode, responseMessage) { }
	}

	public class GetPaymentProfileResponse : ProfileResponse
	{
		public GetPaymentProfileResponse(bool successful, string responseCode, string responseMessage) : base(successful, responseCode, responseMessage) { }
		public string CustomerProfileId { get; set; }
		public string PaymentProfileId { get; set; }
		public PaymentInstrumentData PaymentInstrumentData { get; set; }
	}

	public class CreatePaymentProfileResponse : ProfileResponse
	{
		public CreatePaymentProfileResponse(bool successful, string responseCode, string responseMessage) : base(successful, responseCode, responseMessage) { }
		public string CustomerProfileId { get; set; }
		public string PaymentProfileId { get; set; }
	}

	public class UpdatePaymentProfileResponse : ProfileResponse
	{
		public UpdatePaymentProfileResponse(bool successful, string responseCode, string responseMessage) : base(successful, responseCode, responseMessage) { }
	}

	public class DeletePaymentProfileResponse : ProfileResponse
	{
		public DeletePaymentProfileResponse(bool successful, string responseCode, string responseMessage) : base(successful, responseCode, responseMessage) { }
	}

	public class ValidatePaymentProfileResponse : ProfileResponse
	{
		public ValidatePaymentProfileResponse(bool successful, string responseCode, string responseMessage) : base(successful, responseCode, responseMessage) { }
	}

	public class Payment
	{
		public Order Order { get; set; }
		public decimal Amount { get; set; }
		/// <summary>The URL-encoded Key=Value&amp;Key=Value account data.</summary>
		public string AccountData { get; set; }
		public PaymentMethod PaymentMethod { get; set; }
		public GatewayPaymentProfile PaymentProfile { get; set; }
	}

	public class PaymentMethod
	{
		public PaymentInstrumentType PaymentInstrumentType { get; set; }
	}

	public class GatewayPaymentProfile
	{
		public string CustomerProfileId { get; set; }
		public string PaymentProfileId { get; set; }
	}

	/// <summary>
	/// A payment's account data, parsed from its URL-encoded Key=Value&amp;Key=Value text.
	/// </summary>
	public class AccountDataDictionary : Dictionary<string, string>
	{
		public AccountDataDictionary(string accountData)
		{
			if (string.IsNullOrEmpty(accountData)) return;
			foreach (string pair in accountData.Split('&'))
			{
				string[] parts = pair.Split(new char[] { '=' }, 2);
				if (parts[0].Length > 0) this[HttpUtility.UrlDecode(parts[0])] = parts.Length > 1 ? HttpUtility.UrlDecode(parts[1]) : string.Empty;
			}
		}

		/// <summary>
		/// Gets the value for the key, or an empty string when there is none.
		/// </summary>
		public string GetValue(string key)
		{
			string value;
			return TryGetValue(key, out value) ? value : string.Empty;
		}
	}

	public class PaymentInstrumentData
	{
		public string FirstName { get; set; }
		public string LastName { get; set; }
		public string AccountNumber { get; set; }
		public string ExpirationMonth { get; set; }
		public string ExpirationYear { get; set; }
		public string SecurityCode { get; set; }
		public string RoutingNumber { get; set; }
		public string AccountType { get; set; }
		public string BankName { get; set; }
		public string AccountHolder { get; set; }
		public string CustomerType { get; set; }
		public PaymentInstrumentType InstrumentType { get; set; }

		/// <summary>
		/// Fills the instrument data from a payment's account data; the names come from AccountName
		/// ("First Last"), else from the order's bill-to names.
		/// </summary>
		public static PaymentInstrumentData CreateInstance(AccountDataDictionary accountData, PaymentInstrumentType instrumentType, Payment payment)
		{
			PaymentInstrumentData data = new PaymentInstrumentData();
			data.InstrumentType = instrumentType;
			data.AccountNumber = accountData.GetValue("AccountNumber");
			data.ExpirationMonth = accountData.GetValue("ExpirationMonth");
			data.ExpirationYear = accountData.GetValue("ExpirationYear");
			data.SecurityCode = accountData.GetValue("SecurityCode");
			data.RoutingNumber = accountData.GetValue("RoutingNumber");
			data.AccountType = accountData.GetValue("AccountType");
			data.BankName = accountData.GetValue("BankName");
			data.AccountHolder = accountData.GetValue("AccountHolder");
			data.CustomerType = accountData.GetValue("CustomerType");
			string accountName = accountData.GetValue("AccountName").Trim();
			if (accountName.Length > 0)
			{
				string[] names = accountName.Split(new char[] { ' ' }, 2);
				data.FirstName = names[0];
				data.LastName = names.Length > 1 ? names[1] : string.Empty;
			}
			else if (payment != null && payment.Order != null)
			{
				data.FirstName = payment.Order.BillToFirstName;
				data.LastName = payment.Order.BillToLastName;
			}
			return data;
		}
	}
}
