/*
 * Implements a payment provider for the Authorize.Net XML API. It authorizes, captures, refunds
 * and voids payments, and it creates, reads, updates, validates and deletes customer and payment
 * profiles. Initialize loads the credentials, gateway mode and endpoint URLs, and every request
 * method reads them. Each request follows the same path: build a schema request, attach
 * credentials with GetMerchantAuth, serialize and strip empty elements, optionally record it with
 * secrets replaced, post it with SendRequestToGateway, then deserialize the typed response. If
 * that typed parse fails, IsErrorResponse parses the reply as the generic response type, so a
 * gateway error still becomes a failed result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Xml.Linq;
using CommerceBuilder.Common;
using CommerceBuilder.Payments;
using CommerceBuilder.Messaging;
using CommerceBuilder.Orders;
using CommerceBuilder.Utility;
using CommerceBuilder.Payments.Providers.AnetApiSchema;
using CommerceBuilder.Users;

namespace CommerceBuilder.Payments.Providers.AuthorizeNetCIM
{
	/// <summary>
	/// This class implements a payment provider for Authorize.net's CIM solution
	/// </summary>
	public class AuthNetCIMProvider : PaymentProviderBase
	{
		#region Public Constants

		/// <summary>
		/// Specifies the default live URL in case it is not specified or manually changed in the store config.
		/// </summary>		
		public const string DEFAULT_XML_API_LIVEURL = "https://api.authorize.net/xml/v1/request.api";

		/// <summary>
		/// Specifies the default test URL in case it is not specified or manually changed in the store config.
		/// </summary>
		public const string DEFAULT_XML_API_TESTURL = "https://apitest.authorize.net/xml/v1/request.api";

		#endregion

		#region Public Properties

		//backing field for StoreIdentifier
		private string _StoreIdentifier;
		/// <summary>
		/// Gets or sets the StoreIdentifier
		/// </summary>
		public string StoreIdentifier
		{
			// Sent as the description of each customer profile that DoCreateCustomerProfile and
			// DoUpdateCustomerProfile build. When configuration leaves it empty, Initialize
			// replaces it with the current store's name.
			get { return _StoreIdentifier; }
			set { _StoreIdentifier = value; }
		}

		//backing field for MerchantLogin
		private string _MerchantLogin;
		/// <summary>
		/// Gets or sets the MerchantLogin
		/// </summary>
		public string MerchantLogin
		{
			// Sent as the name in merchantAuthentication on every request, and shown by
			// ConfigReference. In debug mode GetMerchantAuth registers it for replacement in the
			// recorded traffic.
			get { return _MerchantLogin; }
			set { _MerchantLogin = value; }
		}

		//backing field for TransactionKey
		private string _TransactionKey;
		/// <summary>
		/// Gets or sets the TransactionKey
		/// </summary>
		public string TransactionKey
		{
			// Sent as the transactionKey choice item of merchantAuthentication. It is registered
			// for replacement in debug logs the same way as MerchantLogin, and ConfigReference
			// never shows it.
			get { return _TransactionKey; }
			set { _TransactionKey = value; }
		}

		//backing field for UseAuthCapture
		private bool _UseAuthCapture;
		/// <summary>
		/// Gets or sets the UseAuthCapture
		/// </summary>
		public bool UseAuthCapture
		{
			// When true, card authorizations go to the gateway as auth-capture instead of
			// auth-only. The returned transaction is then typed AuthorizeCapture, whatever type
			// the request asked for.
			get { return _UseAuthCapture; }
			set { _UseAuthCapture = value; }
		}

		/// <summary>
		/// Gets or sets the GatewayMode
		/// </summary>
		public GatewayModeOption GatewayMode
		{
			// Selects both the endpoint (through UseTestGateway) and whether the test flag is sent
			// (through UseTestRequest). The backing field starts at ProductionServerTestMode, so
			// an unconfigured provider posts to the live URL with the test flag set.
			get { return _GatewayMode; }
			set { _GatewayMode = value; }
		}
		//backing field for GatewayMode
		private GatewayModeOption _GatewayMode = GatewayModeOption.ProductionServerTestMode;

		/// <summary>
		/// Backing field for XmlApiLiveUrl
		/// </summary>
		string _xmlApiLiveUrl = DEFAULT_XML_API_LIVEURL;

		/// <summary>
		/// Gets or sets the XmlApiLiveUrl
		/// </summary>
		public string XmlApiLiveUrl
		{
			// Endpoint used when GatewayMode is not one of the two test-server modes. This
			// includes the production modes and any out-of-range value cast from configuration.
			get { return _xmlApiLiveUrl; }
			set { _xmlApiLiveUrl = value; }
		}

		/// <summary>
		/// Backing field for XmlApiTestUrl
		/// </summary>
		string _xmlApiTestUrl = DEFAULT_XML_API_TESTURL;

		/// <summary>
		/// Gets or sets the XmlApiTestUrl
		/// </summary>
		public string XmlApiTestUrl
		{
			// Endpoint used only when GatewayMode is TestServerLiveMode or TestServerTestMode.
			// Initialize restores DEFAULT_XML_API_TESTURL if configuration sets it empty.
			get { return _xmlApiTestUrl; }
			set { _xmlApiTestUrl = value; }
		}

		/// <summary>
		/// Gets the supported transactions.
		/// </summary>
		public override SupportedTransactions SupportedTransactions
		{
			get
			{
				// Eight flags are combined with bitwise OR into a single value. AuthorizeNext is
				// served by DoAuthorizeNext, which charges the payment profile stored on a
				// subscription.
				SupportedTransactions supportedTransactions = SupportedTransactions.Authorize;
				supportedTransactions |= SupportedTransactions.AuthorizeCapture;
				supportedTransactions |= SupportedTransactions.Capture;
				supportedTransactions |= SupportedTransactions.PartialCapture;
				supportedTransactions |= SupportedTransactions.Refund;
				supportedTransactions |= SupportedTransactions.PartialRefund;
				supportedTransactions |= SupportedTransactions.Void;
				supportedTransactions |= SupportedTransactions.AuthorizeNext;
				return supportedTransactions;
			}
		}

		/// <summary>
		/// Gets the name of the provider
		/// </summary>
		public override string Name
		{
			get { return "Authorize.NET CIM"; }
		}

		/// <summary>
		/// Gets the version of the provider
		/// </summary>
		public override string Version
		{
			get { return "1.0"; }
		}

		/// <summary>
		/// Gets a description of the provider
		/// </summary>
		public override string Description
		{
			get
			{
				// The last sentence appended below contains an HTML anchor, so the finished string
				// is markup rather than plain text.
				string desc = "Authorize.Net is the preferred payment gateway among resellers and merchants for managing online payment transactions.";
				desc += " Authorize.Net also provides other business enhancing products that help merchants manage their transactions.";
				desc += " The Authorize.Net CIM API provides a mechanism for developers and value-added resellers (VARs) to create, delete, retrieve, and update customer profile information,";
				desc += " including payment profiles, which reduces PCI Compliance requirements and are also useful for performing recurring payments.";
				desc += " For more information about Authorize.Net, see the <a href=\"http://www.authorizenet.com/company/aboutus\" target=\"_blank\">About Us</a> page.";
				return desc;
			}
		}

		/// <summary>
		/// Gets a useful configuration reference for the provider
		/// </summary>
		public override string ConfigReference
		{
			get
			{
				// Only the login is exposed here; the transaction key is deliberately left out of
				// this reference string.
				return "Merchant Login: " + this.MerchantLogin;
			}
		}

		/// <summary>
		/// Gets the URL for the logo image
		/// </summary>
		/// <param name="cs"></param>
		/// <returns></returns>
		public override string GetLogoUrl(ClientScriptManager cs)
		{
			// Without a ClientScriptManager no resource URL can be built, so an empty string is
			// returned. The resource name below must match the embedded logo exactly.
			if (cs != null)
			{
				return cs.GetWebResourceUrl(this.GetType(), "CommerceBuilder.Payments.Providers.AuthorizeNetCIM.Logo.gif");
			}
			return string.Empty;
		}

		/// <summary>
		/// Initializes the provider
		/// </summary>
		/// <param name="PaymentGatewayId"></param>
		/// <param name="ConfigurationData"></param>
		public override void Initialize(int PaymentGatewayId, IDictionary<string, string> ConfigurationData)
		{
			// Base initialization runs first. The provider-specific keys below are then read from
			// the same dictionary, and each is applied only when its key is present.
			base.Initialize(PaymentGatewayId, ConfigurationData);
			if (ConfigurationData.ContainsKey("StoreIdentifier")) this.StoreIdentifier = ConfigurationData["StoreIdentifier"];
			if (ConfigurationData.ContainsKey("MerchantLogin")) this.MerchantLogin = ConfigurationData["MerchantLogin"];
			if (ConfigurationData.ContainsKey("TransactionKey")) this.TransactionKey = ConfigurationData["TransactionKey"];
			// An unparsable UseAuthCapture value defaults to true; a missing one leaves it as it is.
			if (ConfigurationData.ContainsKey("UseAuthCapture")) this.UseAuthCapture = AlwaysConvert.ToBool(ConfigurationData["UseAuthCapture"], true);
			// The stored integer is cast straight to the enum. For example, "3" gives
			// TestServerTestMode, while "7" gives an undefined value that UseTestGateway and
			// UseTestRequest both treat as false: live URL, no test flag. A non-numeric value
			// passes through AlwaysConvert.ToInt, whose result decides the mode.
			if (ConfigurationData.ContainsKey("GatewayMode")) GatewayMode = (GatewayModeOption)AlwaysConvert.ToInt(ConfigurationData["GatewayMode"]);
			// These fallbacks run after the configured values are read, so an empty configured
			// StoreIdentifier also falls back to the store name. That requires AbleContext.Current
			// to be available when Initialize runs. The two credential lines turn null into an
			// empty string.
			if (string.IsNullOrEmpty(this.StoreIdentifier)) this.StoreIdentifier = AbleContext.Current.Store.Name;
			if (string.IsNullOrEmpty(this.MerchantLogin)) this.MerchantLogin = string.Empty;
			if (string.IsNullOrEmpty(this.TransactionKey)) this.TransactionKey = string.Empty;
			// URL keys are read after the defaults set by the field initializers. A key present
			// with an empty value is caught by the two checks that follow and reset to the default
			// constant.
			if (ConfigurationData.ContainsKey("XmlApiLiveUrl")) this.XmlApiLiveUrl = ConfigurationData["XmlApiLiveUrl"];
            if (ConfigurationData.ContainsKey("XmlApiTestUrl")) this.XmlApiTestUrl = ConfigurationData["XmlApiTestUrl"];
			if (string.IsNullOrEmpty(this.XmlApiLiveUrl)) this.XmlApiLiveUrl = DEFAULT_XML_API_LIVEURL;
			if (string.IsNullOrEmpty(this.XmlApiTestUrl)) this.XmlApiTestUrl = DEFAULT_XML_API_TESTURL;
		}

		/// <summary>
		/// Builds the configuration form for the provider
		/// </summary>
		/// <param name="parentControl"></param>
		/// <remarks>
		/// This method creates HTML form elements representing the provider's configurable
		/// parameters and adds them to the controls collection of the given parentControl.  By
		/// default, any form elements on the configuration page will automatically have their
		/// form elements collected into a name value pair and passed into the provider's
		/// Initialize method when the form is submitted.
		/// </remarks>
		public override void BuildConfigForm(Control parentControl)
		{
			//create unique control prefix
			string IdBase = parentControl.Parent.UniqueID + "$Config";
			//create template context
			Hashtable values = new Hashtable();
			// Assembly name and version are shown on the form, with a non-breaking space between
			// them, for identification.
			AssemblyName assemblyName = this.GetType().Assembly.GetName();
			string assemblyInfo = assemblyName.Name + "&nbsp;(v" + assemblyName.Version.ToString() + ")";
			// Each key added here is a variable the NVelocity template can reference. GatewayMode
			// is passed as the enum value, and UseDebugMode comes from the base class.
			values.Add("idBase", IdBase);
			values.Add("assemblyInfo", assemblyInfo);
			values.Add("StoreIdentifier", this.StoreIdentifier);
			values.Add("MerchantLogin", this.MerchantLogin);
			values.Add("TransactionKey", this.TransactionKey);
			values.Add("UseAuthCapture", this.UseAuthCapture);
			values.Add("GatewayMode", GatewayMode);
			values.Add("UseDebugMode", this.UseDebugMode);
			values.Add("XmlApiLiveUrl", this.XmlApiLiveUrl);
			values.Add("XmlApiTestUrl", this.XmlApiTestUrl);
			//generate the html
			string templateData = string.Empty;
			// The template is an embedded resource, so the name below must match its manifest
			// name. If it is not found, the stream is null and the StreamReader constructor
			// throws.
			System.Reflection.Assembly thisAssembly = System.Reflection.Assembly.GetExecutingAssembly();
			using (System.IO.Stream file = thisAssembly.GetManifestResourceStream("CommerceBuilder.Payments.Providers.AuthorizeNetCIM.ConfigForm.html"))
			{
				using (System.IO.StreamReader tr = new System.IO.StreamReader(file))
				{
					templateData = tr.ReadToEnd();
				}
			}
			// The template is merged with the values table, and the resulting HTML is added as a
			// single literal control under parentControl.
			string renderedForm = NVelocityEngine.Instance.Process(values, templateData);
			parentControl.Controls.Add(new LiteralControl(renderedForm));
		}

		/// <summary>
		/// Authorizes a credit card
		/// </summary>
		/// <param name="authorizeRequest"></param>
		/// <returns></returns>
		public override Transaction DoAuthorize(AuthorizeTransactionRequest authorizeRequest)
		{
			// Payment and its Order are both required, and each missing one throws
			// ArgumentNullException before any gateway traffic.
			Payment payment = authorizeRequest.Payment;
			if (null == payment) throw new ArgumentNullException("request.Payment");
			Order order = payment.Order;
			if (order == null) throw new ArgumentNullException("request.Payment.Order");
			// A payment that carries a stored gateway profile is charged by profile ids. Otherwise
			// the card or bank data on the payment is sent directly by DoStandardAuthorize.
			if (null != payment.PaymentProfile)
			{
				return DoProfileAuthorize(authorizeRequest, payment.PaymentProfile.CustomerProfileId, payment.PaymentProfile.PaymentProfileId);
			}
			return DoStandardAuthorize(authorizeRequest);
		}

		/// <summary>
		/// Performs an authorization from a previously saved (next) payment profile
		/// </summary>
		/// <param name="authorizeNextRequest"></param>
		/// <returns>An authorize response</returns>
		public override AuthorizeNextTransactionResponse DoAuthorizeNext(AuthorizeNextTransactionRequest authorizeNextRequest)
		{
			// Payment and Order are validated the same way as in DoAuthorize. The customer and
			// payment profile ids, however, come from the subscription's stored profile, not from
			// the payment.
			Payment payment = authorizeNextRequest.Payment;
			if (null == payment) throw new ArgumentNullException("request.Payment");
			Order order = payment.Order;
			if (order == null) throw new ArgumentNullException("request.Payment.Order");
			Subscription subscription = authorizeNextRequest.Subscription;
			GatewayPaymentProfile profile = subscription.PaymentProfile;
			string customerProfileId = profile.CustomerProfileId;
			string paymentProfileId = profile.PaymentProfileId;
            // A plain authorize request is rebuilt from the payment and remote IP, with the
            // Capture flag copied, so DoProfileAuthorize can serve both entry points.
            AuthorizeTransactionRequest authRequest = new AuthorizeTransactionRequest(authorizeNextRequest.Payment, authorizeNextRequest.RemoteIP);
            authRequest.Capture = authorizeNextRequest.Capture;
			Transaction transaction = DoProfileAuthorize(authRequest, customerProfileId, paymentProfileId);
			AuthorizeNextTransactionResponse response = new AuthorizeNextTransactionResponse(transaction);
			// The resulting transaction is wrapped and marked Recurring, so callers can tell these
			// charges apart from first-time authorizations.
			response.PaymentProcessingType = PaymentProcessingType.Recurring;
			return response;
		}

		/// <summary>
		/// Captures a previous authorization
		/// </summary>
		/// <param name="captureRequest"></param>
		/// <returns>The capture transaction</returns>
		public override Transaction DoCapture(CaptureTransactionRequest captureRequest)
		{
			// A capture needs the earlier authorization, because its ProviderTransactionId becomes
			// refTransId below.
			if (null == captureRequest.AuthorizeTransaction) throw new ArgumentNullException("captureRequest.AuthorizeTransaction");
			//make sure there is enough information supplied for a capture
			Dictionary<string, string> debugReplacements = new Dictionary<string, string>();
			createTransactionRequest createRequest = new createTransactionRequest();
			// Credentials are attached first; in debug mode this also registers the login and key
			// for replacement in the recorded request.
			createRequest.merchantAuthentication = GetMerchantAuth(debugReplacements);
			// A prior-auth capture references the original transaction and sends only an amount.
			// It carries no card or order data.
			createRequest.transactionRequest.transactionType = "priorAuthCaptureTransaction";
			createRequest.transactionRequest.refTransId = captureRequest.AuthorizeTransaction.ProviderTransactionId;
			createRequest.transactionRequest.amount = captureRequest.Amount;
			createRequest.transactionRequest.amountSpecified = true;
			// A duplicate window of 0 lets an identical request be sent again at once; the gateway
			// would otherwise be free to reject a repeat inside its window.
			createRequest.transactionRequest.transactionSettings.Add(new CommerceBuilder.Payments.Providers.AnetApiSchema.settingType() { settingName = "duplicateWindow", settingValue = "0" });
			// In the two test modes the testRequest setting is added. See UseTestRequest for which
			// GatewayMode values those are.
			if (this.UseTestRequest) createRequest.transactionRequest.transactionSettings.Add(new CommerceBuilder.Payments.Providers.AnetApiSchema.settingType() { settingName = "testRequest", settingValue = "true" });
			// The serialized XML is cleaned by StripEmptyElements, so properties that were never
			// set do not reach the gateway as empty tags.
			string requestData = StripEmptyElements(createRequest.Serialize(Encoding.UTF8));

			//debug
			if (this.UseDebugMode)
			{
				// Only in debug mode is the outgoing XML recorded, together with the replacement
				// map built above; the response is recorded next with no replacements.
				RecordCommunication(this.Name, CommunicationDirection.ApplicationToGateway, requestData, debugReplacements);
			}
			//send data to payment gateway
			string responseData = this.SendRequestToGateway(requestData);
			//debug
			if (this.UseDebugMode)
			{
				RecordCommunication(this.Name, CommunicationDirection.GatewayToApplication, responseData, null);
			}

			string responseCode = string.Empty;
			string responseMessage = string.Empty;

			createTransactionResponse response = null;
			try
			{
				// XmlSerializer throws InvalidOperationException when the reply's root element is
				// not the expected response type, for example an error document. That case is
				// handled in the catch.
				response = createTransactionResponse.Deserialize(responseData);
			}
			catch (InvalidOperationException)
			{
				// If the reply parses as the generic API response, it becomes an error transaction
				// with the gateway's first code and text. Anything else is rethrown unchanged.
				if (IsErrorResponse(responseData, out responseCode, out responseMessage))
				{
					return Transaction.CreateErrorTransaction(this.PaymentGatewayId, captureRequest, responseCode, responseMessage);
				}
				else throw;
			}
			// Only the first gateway message is used. An empty list leaves the code and message as
			// empty strings.
			List<messagesTypeMessage> messages = response.messages.message;
			if (messages.Count > 0)
			{
				responseCode = messages[0].code;
				responseMessage = messages[0].text;
			}
			// Outcome mapping: result Ok with code I00001 is Successful and records the gateway
			// transId; Ok with any other code is Failed; a non-Ok result becomes an error
			// transaction.
			if (messagesTypeResultCode.Ok == response.messages.resultCode)
			{
				#region SUCCESS
				Transaction requestTransaction = new Transaction();
				requestTransaction.PaymentGatewayId = this.PaymentGatewayId;
				requestTransaction.TransactionType = TransactionType.Capture;
				requestTransaction.ResponseCode = responseCode;
				requestTransaction.ResponseMessage = responseMessage;
				requestTransaction.Amount = captureRequest.Amount;
				// The transaction id is stored only for the success code. A Failed capture keeps
				// its code and message but has no ProviderTransactionId.
				if (responseCode.Equals("I00001"))
				{
					requestTransaction.TransactionStatus = TransactionStatus.Successful;
					requestTransaction.ProviderTransactionId = response.transactionResponse.transId;
				}
				else
				{
					requestTransaction.TransactionStatus = TransactionStatus.Failed;
				}
				return requestTransaction;
				#endregion
			}
			else
			{
				//ERROR
				return Transaction.CreateErrorTransaction(this.PaymentGatewayId, captureRequest, responseCode, responseMessage);
			}
		}

		/// <summary>
		/// Refunds a previous capture
		/// </summary>
		/// <param name="creditRequest"></param>
		/// <returns>The refund transaction</returns>
		public override Transaction DoRefund(RefundTransactionRequest creditRequest)
		{
			// Payment and the earlier capture transaction are required, and Order is taken from
			// the payment, for the invoice, billing and customer fields that follow.
			Payment payment = creditRequest.Payment;
			Dictionary<string, string> debugReplacements = new Dictionary<string, string>();
			//make sure there is enough information supplied for a refund
			if (null == payment) throw new ArgumentNullException("creditRequest.Payment");
			Order order = payment.Order;
			Transaction captureTransaction = creditRequest.CaptureTransaction;
			if (null == captureTransaction) throw new ArgumentNullException("refundRequest.AuthorizeTransaction");
			createTransactionRequest createRequest = new createTransactionRequest();
			createRequest.merchantAuthentication = GetMerchantAuth(debugReplacements);
			createRequest.transactionRequest.transactionType = "refundTransaction";

			//Set the order information
			createRequest.transactionRequest.order.invoiceNumber = order.OrderNumber.ToString();
			// The store name is stripped of special characters by StringHelper.RemoveSpecialChars
			// and then URL-encoded as a whole together with the order number.
			createRequest.transactionRequest.order.description = HttpUtility.UrlEncode(StringHelper.RemoveSpecialChars(order.Store.Name) + " Order #" + order.OrderNumber);	

			//Set the billing information

			//Check to see if we are allowing a custom account name
			AccountDataDictionary adData = new AccountDataDictionary(payment.AccountData);
			// An account name stored with the payment overrides the order's billing name. It is
			// split on single spaces: "Mary Ann Smith" gives first name "Mary" and last name "Ann
			// Smith", while "Cher" gives "Cher" and an empty last name. Consecutive spaces leave
			// empty pieces, which the join keeps.
			if (adData.ContainsKey("AccountName") && !string.IsNullOrEmpty(adData["AccountName"]))
			{
				//if so, break the space delimited string into first and last names
				string[] names = adData["AccountName"].Split(" ".ToCharArray());
				createRequest.transactionRequest.billTo.firstName = HttpUtility.UrlEncode(names[0]);
				if (names.Length > 1)
				{
					createRequest.transactionRequest.billTo.lastName = HttpUtility.UrlEncode(string.Join(" ", names, 1, names.Length - 1));
				}
				else
				{
					createRequest.transactionRequest.billTo.lastName = string.Empty;
				}
			}
			else
			{
				//otherwise, use the order data
				createRequest.transactionRequest.billTo.firstName = HttpUtility.UrlEncode(order.BillToFirstName);
				createRequest.transactionRequest.billTo.lastName = HttpUtility.UrlEncode(order.BillToLastName);
			}
			createRequest.transactionRequest.billTo.company = HttpUtility.UrlEncode(order.BillToCompany);
			createRequest.transactionRequest.billTo.address = HttpUtility.UrlEncode(order.BillToAddress1);
			createRequest.transactionRequest.billTo.city = HttpUtility.UrlEncode(order.BillToCity);
			createRequest.transactionRequest.billTo.state = HttpUtility.UrlEncode(order.BillToProvince);
			createRequest.transactionRequest.billTo.zip = HttpUtility.UrlEncode(order.BillToPostalCode);
			createRequest.transactionRequest.billTo.country = HttpUtility.UrlEncode(order.BillToCountryCode);
			createRequest.transactionRequest.billTo.phoneNumber = HttpUtility.UrlEncode(order.BillToPhone);
			createRequest.transactionRequest.billTo.faxNumber = HttpUtility.UrlEncode(order.BillToFax);

			//update the customer information
			if (order.UserId != 0) createRequest.transactionRequest.customer.id = order.UserId.ToString();
			// The customer IP is taken from the current request's REMOTE_HOST server variable.
			// Outside a web request, HttpContext.Current is null and no IP is sent.
			HttpContext context = HttpContext.Current;
			if (null != context) createRequest.transactionRequest.customerIP = context.Request.ServerVariables["REMOTE_HOST"];
			createRequest.transactionRequest.customer.email = HttpUtility.UrlEncode(order.BillToEmail);

			//set the amount
			createRequest.transactionRequest.amount = creditRequest.Amount;
			createRequest.transactionRequest.amountSpecified = true;

			//set the reference id
			createRequest.transactionRequest.refTransId = captureTransaction.ProviderTransactionId;

			//configure the payment type specific settings 
			PaymentInstrumentType paymentInstrumentType = payment.PaymentMethod != null ? payment.PaymentMethod.PaymentInstrumentType : default(PaymentInstrumentType);
			// A missing payment method yields the enum's default value, which falls to the default
			// branch like any other instrument that is not one of the four listed card types.
			switch (paymentInstrumentType)
			{
				case PaymentInstrumentType.MasterCard:
				case PaymentInstrumentType.VisaCard:
				case PaymentInstrumentType.Discover:
				case PaymentInstrumentType.AmericanExpress:
					// Card data is attached only when the refund request carries a card number.
					// Without one, the refund relies on refTransId and the billing fields alone.
					if (!string.IsNullOrEmpty(creditRequest.CardNumber))
					{
						creditCardType creditCard = new creditCardType();
						creditCard.cardNumber = creditRequest.CardNumber;
						// Expiration is sent as year-month, as the gateway expects.
						creditCard.expirationDate = string.Format("{0}-{1}", creditRequest.ExpirationYear, creditRequest.ExpirationMonth);
						createRequest.transactionRequest.payment.Item = creditCard;
						//mask card number for debug
						if (this.UseDebugMode) debugReplacements.Add(creditCard.cardNumber, this.MakeReferenceNumber(creditCard.cardNumber));
					}
					break;
				default:
					// Electronic checks and every other non-card instrument stop here with
					// ArgumentException, before anything is sent.
					throw new ArgumentException("This gateway does not support the requested payment instrument: " + paymentInstrumentType.ToString());
			}

			// The settings match the ones added for capture: duplicate window 0, and the test flag
			// in the test modes.
			createRequest.transactionRequest.transactionSettings.Add(new CommerceBuilder.Payments.Providers.AnetApiSchema.settingType() { settingName = "duplicateWindow", settingValue = "0" });
			if (this.UseTestRequest) createRequest.transactionRequest.transactionSettings.Add(new CommerceBuilder.Payments.Providers.AnetApiSchema.settingType() { settingName = "testRequest", settingValue = "true" });
			string requestData = StripEmptyElements(createRequest.Serialize(Encoding.UTF8));

			//debug
			if (this.UseDebugMode)
			{
				RecordCommunication(this.Name, CommunicationDirection.ApplicationToGateway, requestData, debugReplacements);
			}
			//send data to payment gateway
			string responseData = this.SendRequestToGateway(requestData);
			//debug
			if (this.UseDebugMode)
			{
				RecordCommunication(this.Name, CommunicationDirection.GatewayToApplication, responseData, null);
			}

			string responseCode = string.Empty;
			string responseMessage = string.Empty;

			createTransactionResponse response = null;
			try
			{
				// The same fallback as capture: a reply of another type is retried as the generic
				// response, and otherwise the exception is rethrown.
				response = createTransactionResponse.Deserialize(responseData);
			}
			catch (InvalidOperationException)
			{
				if (IsErrorResponse(responseData, out responseCode, out responseMessage))
				{
					return Transaction.CreateErrorTransaction(this.PaymentGatewayId, creditRequest, responseCode, responseMessage);
				}
				else throw;
			}

			List<messagesTypeMessage> messages = response.messages.message;
			if (messages.Count > 0)
			{
				responseCode = messages[0].code;
				responseMessage = messages[0].text;
			}
			if (messagesTypeResultCode.Ok == response.messages.resultCode)
			{
				#region SUCCESS
				Transaction requestTransaction = new Transaction();
				requestTransaction.PaymentGatewayId = this.PaymentGatewayId;
				requestTransaction.TransactionType = TransactionType.Refund;
				requestTransaction.ResponseCode = responseCode;
				requestTransaction.ResponseMessage = responseMessage;
				requestTransaction.Amount = creditRequest.Amount;
				// As in capture, only code I00001 under an Ok result marks the refund Successful
				// and records the new gateway transId.
				if (responseCode.Equals("I00001"))
				{
					requestTransaction.TransactionStatus = TransactionStatus.Successful;
					requestTransaction.ProviderTransactionId = response.transactionResponse.transId;
				}
				else
				{
					requestTransaction.TransactionStatus = TransactionStatus.Failed;
				}
				return requestTransaction;
				#endregion
			}
			else
			{
				//ERROR				
				return Transaction.CreateErrorTransaction(this.PaymentGatewayId, creditRequest, responseCode, responseMessage);
			}
		}

		/// <summary>
		/// Voids a previous authorization/capture
		/// </summary>
		/// <param name="voidRequest"></param>
		/// <returns>The void transaction</returns>
		public override Transaction DoVoid(VoidTransactionRequest voidRequest)
		{
			// A void needs the payment and the authorization it cancels; the authorization's
			// ProviderTransactionId is sent as refTransId.
			Dictionary<string, string> debugReplacements = new Dictionary<string, string>();
			Payment payment = voidRequest.Payment;
			//make sure there is enough information supplied for a void
			if (null == payment) throw new ArgumentNullException("creditRequest.Payment");
			Transaction authTransaction = voidRequest.AuthorizeTransaction;
			if (null == authTransaction) throw new ArgumentNullException("voidRequest.AuthorizeTransaction");
			createTransactionRequest createRequest = new createTransactionRequest();
			createRequest.merchantAuthentication = GetMerchantAuth(debugReplacements);
			createRequest.transactionRequest.transactionType = "voidTransaction";
			// The amount is sent with the void, flagged as specified, alongside the referenced
			// transaction id.
			createRequest.transactionRequest.amount = voidRequest.Amount;
			createRequest.transactionRequest.amountSpecified = true;
			createRequest.transactionRequest.refTransId = authTransaction.ProviderTransactionId;
			createRequest.transactionRequest.transactionSettings.Add(new CommerceBuilder.Payments.Providers.AnetApiSchema.settingType() { settingName = "duplicateWindow", settingValue = "0" });
			if (this.UseTestRequest) createRequest.transactionRequest.transactionSettings.Add(new CommerceBuilder.Payments.Providers.AnetApiSchema.settingType() { settingName = "testRequest", settingValue = "true" });
			string requestData = StripEmptyElements(createRequest.Serialize(Encoding.UTF8));

			//debug
			if (this.UseDebugMode)
			{
				RecordCommunication(this.Name, CommunicationDirection.ApplicationToGateway, requestData, debugReplacements);
			}
			//send data to payment gateway
			string responseData = this.SendRequestToGateway(requestData);
			//debug
			if (this.UseDebugMode)
			{
				RecordCommunication(this.Name, CommunicationDirection.GatewayToApplication, responseData, null);
			}

			string responseCode = string.Empty;
			string responseMessage = string.Empty;

			createTransactionResponse response = null;
			try
			{
				// Deserialization and the error fallback are the same as for capture and refund.
				response = createTransactionResponse.Deserialize(responseData);
			}
			catch (InvalidOperationException)
			{
				if (IsErrorResponse(responseData, out responseCode, out responseMessage))
				{
					return Transaction.CreateErrorTransaction(this.PaymentGatewayId, voidRequest, responseCode, responseMessage);
				}
				else throw;
			}
			List<messagesTypeMessage> messages = response.messages.message;
			if (messages.Count > 0)
			{
				responseCode = messages[0].code;
				responseMessage = messages[0].text;
			}
			if (messagesTypeResultCode.Ok == response.messages.resultCode)
			{
				#region SUCCESS
				Transaction requestTransaction = new Transaction();
				requestTransaction.PaymentGatewayId = this.PaymentGatewayId;
				requestTransaction.TransactionType = TransactionType.Void;
				requestTransaction.ResponseCode = responseCode;
				requestTransaction.ResponseMessage = responseMessage;
				requestTransaction.Amount = voidRequest.Amount;
				// A void is Successful only on code I00001 under an Ok result; other codes under
				// Ok give Failed, and non-Ok gives an error transaction.
				if (responseCode.Equals("I00001"))
				{
					requestTransaction.TransactionStatus = TransactionStatus.Successful;
					requestTransaction.ProviderTransactionId = response.transactionResponse.transId;
				}
				else
				{
					requestTransaction.TransactionStatus = TransactionStatus.Failed;
				}
				return requestTransaction;
				#endregion
			}
			else
			{
				//ERROR
				return Transaction.CreateErrorTransaction(this.PaymentGatewayId, voidRequest, responseCode, responseMessage);
			}
		}

		/// <summary>
		/// Gets a customer profile
		/// </summary>
		/// <param name="getProfileRequest"></param>
		/// <returns>A GetCustomerProfileResponse</returns>
		public override GetCustomerProfileResponse DoGetCustomerProfile(GetCustomerProfileRequest getProfileRequest)
		{
			//make sure there is enough information supplied for a profile lookup
			if (string.IsNullOrEmpty(getProfileRequest.CustomerProfileId)) throw new ArgumentNullException("request.CustomerProfileId");
			// Only the customer profile id and credentials are sent; an empty id is rejected above
			// without contacting the gateway.
			Dictionary<string, string> debugReplacements = new Dictionary<string, string>();
			getCustomerProfileRequest getProfileCimRequest = new getCustomerProfileRequest();
			getProfileCimRequest.merchantAuthentication = GetMerchantAuth(debugReplacements);
			getProfileCimRequest.customerProfileId = getProfileRequest.CustomerProfileId;
			string requestData = StripEmptyElements(getProfileCimRequest.Serialize(Encoding.UTF8));

			//debug
			if (this.UseDebugMode)
			{
				RecordCommunication(this.Name, CommunicationDirection.ApplicationToGateway, requestData, debugReplacements);
			}
			//send data to payment gateway
			string responseData = this.SendRequestToGateway(requestData);
			//debug
			if (this.UseDebugMode)
			{
				RecordCommunication(this.Name, CommunicationDirection.GatewayToApplication, responseData, null);
			}

			getCustomerProfileResponse response = null;
			try
			{
				// A reply that is not a getCustomerProfileResponse is retried as the generic type
				// and becomes an unsuccessful response carrying the gateway's code and text.
				response = getCustomerProfileResponse.Deserialize(responseData);
			}
			catch (InvalidOperationException)
			{
				string responseCode = string.Empty;
				string responseMessage = string.Empty;
				if (IsErrorResponse(responseData, out responseCode, out responseMessage))
				{
					return new GetCustomerProfileResponse(false, responseCode, responseMessage);
				}
				else throw;
			}

			GetCustomerProfileResponse responseHandle = null;
			List<messagesTypeMessage> messages = response.messages.message;
			// Profile-operation mapping, shared by the other profile methods: Ok plus first code
			// I00001 is success; Ok with another code is failure with that code; Ok with no
			// messages gives code "E" with an invalid-response text; non-Ok uses the first
			// message, or "E" and "Unknown Error" when there is none.
			if (messagesTypeResultCode.Ok == response.messages.resultCode)
			{
				if (messages.Count > 0)
				{
					if (messages[0].code.Equals("I00001"))
					{
						responseHandle = new GetCustomerProfileResponse(true, messages[0].code, messages[0].text);
						// On success only the profile id, email and description are copied;
						// payment profiles in the reply are not read here.
						responseHandle.CustomerProfileId = response.profile.customerProfileId;
						responseHandle.Email = response.profile.email;
						responseHandle.Description = response.profile.description;
					}
					else
					{
						responseHandle = new GetCustomerProfileResponse(false, messages[0].code, messages[0].text);
					}
				}
				else
				{
					responseHandle = new GetCustomerProfileResponse(false, "E", "Invalid response from provider.");
				}
			}
			else
			{
				string code = "E";
				string text = "Unknown Error";
				if (messages.Count > 0)
				{
					code = messages[0].code;
					text = messages[0].text;
				}
				responseHandle = new GetCustomerProfileResponse(false, code, text);
			}
			return responseHandle;
		}

		/// <summary>
		/// Gets all customer profile IDs on file
		/// </summary>
		/// <param name="getProfileIdsRequest"></param>
		/// <returns>A GetCustomerProfileIdsResponse</returns>
		public override GetCustomerProfileIdsResponse DoGetCustomerProfileIds(GetCustomerProfileIdsRequest getProfileIdsRequest)
		{
			// The request carries only credentials, and the reply's id list is passed through
			// unchanged on success.
			Dictionary<string, string> debugReplacements = new Dictionary<string, string>();
			getCustomerProfileIdsRequest profileIdsCimRequest = new getCustomerProfileIdsRequest();
			profileIdsCimRequest.merchantAuthentication = GetMerchantAuth(debugReplacements);
			string requestData = StripEmptyElements(profileIdsCimRequest.Serialize(Encoding.UTF8));

			//debug
			if (this.UseDebugMode)
			{
				RecordCommunication(this.Name, CommunicationDirection.ApplicationToGateway, requestData, debugReplacements);
			}
			//send data to payment gateway
			string responseData = this.SendRequestToGateway(requestData);
			//debug
			if (this.UseDebugMode)
			{
				RecordCommunication(this.Name, CommunicationDirection.GatewayToApplication, responseData, null);
			}

			getCustomerProfileIdsResponse response = null;
			try
			{
				response = getCustomerProfileIdsResponse.Deserialize(responseData);
			}
			catch (InvalidOperationException)
			{
				string responseCode = string.Empty;
				string responseMessage = string.Empty;
				if (IsErrorResponse(responseData, out responseCode, out responseMessage))
				{
					return new GetCustomerProfileIdsResponse(false, responseCode, responseMessage);
				}
				else throw;
			}

			GetCustomerProfileIdsResponse responseHandle = null;
			List<messagesTypeMessage> messages = response.messages.message;
			if (messagesTypeResultCode.Ok == response.messages.resultCode)
			{
				if (messages.Count > 0)
				{
					if (messages[0].code.Equals("I00001"))
					{
						responseHandle = new GetCustomerProfileIdsResponse(true, messages[0].code, messages[0].text);
						// The list object from the deserialized reply is assigned directly as
						// CustomerIds.
						responseHandle.CustomerIds = response.ids;
					}
					else
					{
						responseHandle = new GetCustomerProfileIdsResponse(false, messages[0].code, messages[0].text);
					}
				}
				else
				{
					responseHandle = new GetCustomerProfileIdsResponse(false, "E", "Invalid response from provider.");
				}
			}
			else
			{
				string code = "E";
				string text = "Unknown Error";
				if (messages.Count > 0)
				{
					code = messages[0].code;
					text = messages[0].text;
				}
				responseHandle = new GetCustomerProfileIdsResponse(false, code, text);
			}
			return responseHandle;
		}

		/// <summary>
		/// Creates a new customer profile
		/// </summary>
		/// <param name="createRequest"></param>
		/// <returns>A CreateCustomerProfileResponse</returns>
		public override CreateCustomerProfileResponse DoCreateCustomerProfile(CreateCustomerProfileRequest createRequest)
		{
			// A user is required because the profile's email and merchant customer id come from
			// it.
			User user = createRequest.User;
			if (null == user) throw new ArgumentNullException("request.User");
			// A payment profile is nested in the new customer profile only when the flag is set
			// and instrument data is supplied; otherwise a bare customer profile is created.
			bool creatingPaymentProfile = createRequest.CreatePaymentProfile && (null != createRequest.PaymentInstrumentData);
			Dictionary<string, string> debugReplacements = new Dictionary<string, string>();
			//create the request
			createCustomerProfileRequest cimRequest = new createCustomerProfileRequest();
			// Leaving validationModeSpecified false makes XmlSerializer omit validationMode, so no
			// validation mode is sent with the create request.
			cimRequest.merchantAuthentication = GetMerchantAuth(debugReplacements);
			//configure the request
            cimRequest.validationModeSpecified = false;
			//configure the customer profile data
			customerProfileType profileData = cimRequest.profile;
			// The user's lowered email and numeric id tie the gateway profile back to the store
			// account; the store identifier becomes its description.
			profileData.email = user.LoweredEmail;
			profileData.merchantCustomerId = user.Id.ToString();
			profileData.description = this.StoreIdentifier;
			if (creatingPaymentProfile)
			{
                PaymentInstrumentData paymentInstrumentData = createRequest.PaymentInstrumentData;
                customerPaymentProfileType paymentProfileData = new customerPaymentProfileType();
                // Passing no order means only the first and last names from the instrument data
                // are filled; address fields stay empty and are stripped before sending.
                paymentProfileData.billTo = GetBillToData(paymentInstrumentData, null);
                try
                {
                    // An unsupported instrument or bank account type throws inside GetPaymentData.
                    // It is turned into an unsuccessful response with code "E" before any request
                    // is sent.
                    paymentProfileData.payment = GetPaymentData(paymentInstrumentData, debugReplacements);
                }
                catch (Exception ex)
                {
                    return new CreateCustomerProfileResponse(false, "E", ex.Message);
                }
                // Customer type is always sent, defaulting to individual when the instrument data
                // gives none.
                paymentProfileData.customerType = GetCustomerType(paymentInstrumentData.CustomerType);
                paymentProfileData.customerTypeSpecified = true;
				profileData.paymentProfiles.Add(paymentProfileData);
			}
			string requestData = StripEmptyElements(cimRequest.Serialize(Encoding.UTF8));

			//debug
			if (this.UseDebugMode)
			{
				RecordCommunication(this.Name, CommunicationDirection.ApplicationToGateway, requestData, debugReplacements);
			}
			//send data to payment gateway
			string responseData = this.SendRequestToGateway(requestData);
			//debug
			if (this.UseDebugMode)
			{
				RecordCommunication(this.Name, CommunicationDirection.GatewayToApplication, responseData, null);
			}

			createCustomerProfileResponse response = null;
			try
			{
				// The reply parse and the generic-response fallback are the same as in the other
				// profile operations.
				response = createCustomerProfileResponse.Deserialize(responseData);
			}
			catch (InvalidOperationException)
			{
				string responseCode = string.Empty;
				string responseMessage = string.Empty;
				if (IsErrorResponse(responseData, out responseCode, out responseMessage))
				{
					return new CreateCustomerProfileResponse(false, responseCode, responseMessage);
				}
				else throw;
			}

			CreateCustomerProfileResponse responseHandle = null;
			List<messagesTypeMessage> messages = response.messages.message;
			// Unlike the other profile methods, this checks only the first message code and not
			// resultCode. An empty message list gives an "E" failure.
			if (messages.Count > 0)
			{
				if (messages[0].code.Equals("I00001"))
				{
					List<string> paymentProfileIds = response.customerPaymentProfileIdList;
					// Success is reported with local codes: OK-100 when the gateway returned at
					// least one payment profile id (the first is kept), OK-50 when only the
					// customer profile was created.
					if (paymentProfileIds.Count > 0)
					{
						responseHandle = new CreateCustomerProfileResponse(true, "OK-100", "Customer Profile and Payment Profile Created Successfuly.");
						responseHandle.CustomerProfileId = response.customerProfileId;
						responseHandle.PaymentProfileId = paymentProfileIds[0];
					}
					else
					{
						responseHandle = new CreateCustomerProfileResponse(true, "OK-50", "Customer Profile Created Successfuly. Payment Profile Not Created.");
						responseHandle.CustomerProfileId = response.customerProfileId;
					}
				}
				else
				{
					responseHandle = new CreateCustomerProfileResponse(false, messages[0].code, messages[0].text);
				}
			}
			else
			{
				responseHandle = new CreateCustomerProfileResponse(false, "E", "Invalid response from provider.");
			}
			return responseHandle;
		}

		/// <summary>
		/// Deletes a customer profile
		/// </summary>
		/// <param name="deleteProfileRequest"></param>
		/// <returns>A DeleteCustomerProfileResponse</returns>
		public override DeleteCustomerProfileResponse DoDeleteCustomerProfile(DeleteCustomerProfileRequest deleteProfileRequest)
		{
			// Only the profile id is needed; an empty id throws ArgumentNullException before any
			// request.
			if (string.IsNullOrEmpty(deleteProfileRequest.CustomerProfileId)) throw new ArgumentNullException("request.CustomerProfileId");
			Dictionary<string, string> debugReplacements = new Dictionary<string, string>();
			deleteCustomerProfileRequest deleteProfileCimRequest = new deleteCustomerProfileRequest();
			deleteProfileCimRequest.merchantAuthentication = GetMerchantAuth(debugReplacements);
			deleteProfileCimRequest.customerProfileId = deleteProfileRequest.CustomerProfileId;
			string requestData = StripEmptyElements(deleteProfileCimRequest.Serialize(Encoding.UTF8));

			//debug
			if (this.UseDebugMode)
			{
				RecordCommunication(this.Name, CommunicationDirection.ApplicationToGateway, requestData, debugReplacements);
			}
			//send data to payment gateway
			string responseData = this.SendRequestToGateway(requestData);
			//debug
			if (this.UseDebugMode)
			{
				RecordCommunication(this.Name, CommunicationDirection.GatewayToApplication, responseData, null);
			}

			deleteCustomerProfileResponse response = null;
			try
			{
				// Reply parsing and the mapping to DeleteCustomerProfileResponse follow the shared
				// profile-operation rules.
				response = deleteCustomerProfileResponse.Deserialize(responseData);
			}
			catch (InvalidOperationException)
			{
				string responseCode = string.Empty;
				string responseMessage = string.Empty;
				if (IsErrorResponse(responseData, out responseCode, out responseMessage))
				{
					return new DeleteCustomerProfileResponse(false, responseCode, responseMessage);
				}
				else throw;
			}

			DeleteCustomerProfileResponse responseHandle = null;
			List<messagesTypeMessage> messages = response.messages.message;
			if (messagesTypeResultCode.Ok == response.messages.resultCode)
			{
				if (messages.Count > 0)
				{
					if (messages[0].code.Equals("I00001"))
					{
						responseHandle = new DeleteCustomerProfileResponse(true, messages[0].code, messages[0].text);
					}
					else
					{
						responseHandle = new DeleteCustomerProfileResponse(false, messages[0].code, messages[0].text);
					}
				}
				else
				{
					responseHandle = new DeleteCustomerProfileResponse(false, "E", "Invalid response from provider.");
				}
			}
			else
			{
				string code = "E";
				string text = "Unknown Error";
				if (messages.Count > 0)
				{
					code = messages[0].code;
					text = messages[0].text;
				}
				responseHandle = new DeleteCustomerProfileResponse(false, code, text);
			}
			return responseHandle;
		}

		/// <summary>
		/// Updates a customer profile
		/// </summary>
		/// <param name="updateProfileRequest"></param>
		/// <returns>An UpdateCustomerProfileResponse</returns>
		public override UpdateCustomerProfileResponse DoUpdateCustomerProfile(UpdateCustomerProfileRequest updateProfileRequest)
		{
			// Both the profile id and the user are required, because the update resends email,
			// merchant customer id and description.
			if (string.IsNullOrEmpty(updateProfileRequest.CustomerProfileId)) throw new ArgumentNullException("request.CustomerProfileId");
			if (null == updateProfileRequest.User) throw new ArgumentNullException("request.User");
			Dictionary<string, string> debugReplacements = new Dictionary<string, string>();
			updateCustomerProfileRequest cimRequest = new updateCustomerProfileRequest();
			cimRequest.merchantAuthentication = GetMerchantAuth(debugReplacements);
			// A fresh extended profile type is built so the customerProfileId is included; the
			// update sends only these four profile fields.
			cimRequest.profile = new customerProfileExType();
			cimRequest.profile.customerProfileId = updateProfileRequest.CustomerProfileId;
			cimRequest.profile.email = updateProfileRequest.User.LoweredEmail;
			cimRequest.profile.merchantCustomerId = updateProfileRequest.User.Id.ToString();
			cimRequest.profile.description = this.StoreIdentifier;
			string requestData = StripEmptyElements(cimRequest.Serialize(Encoding.UTF8));

			//debug
			if (this.UseDebugMode)
			{
				RecordCommunication(this.Name, CommunicationDirection.ApplicationToGateway, requestData, debugReplacements);
			}
			//send data to payment gateway
			string responseData = this.SendRequestToGateway(requestData);
			//debug
			if (this.UseDebugMode)
			{
				RecordCommunication(this.Name, CommunicationDirection.GatewayToApplication, responseData, null);
			}

			updateCustomerProfileResponse response = null;
			try
			{
				response = updateCustomerProfileResponse.Deserialize(responseData);
			}
			catch (InvalidOperationException)
			{
				string responseCode = string.Empty;
				string responseMessage = string.Empty;
				if (IsErrorResponse(responseData, out responseCode, out responseMessage))
				{
					return new UpdateCustomerProfileResponse(false, responseCode, responseMessage);
				}
				else throw;
			}

			UpdateCustomerProfileResponse responseHandle = null;
			List<messagesTypeMessage> messages = response.messages.message;
			if (messagesTypeResultCode.Ok == response.messages.resultCode)
			{
				if (messages.Count > 0)
				{
					if (messages[0].code.Equals("I00001"))
					{
						responseHandle = new UpdateCustomerProfileResponse(true, messages[0].code, messages[0].text);
					}
					else
					{
						responseHandle = new UpdateCustomerProfileResponse(false, messages[0].code, messages[0].text);
					}
				}
				else
				{
					responseHandle = new UpdateCustomerProfileResponse(false, "E", "Invalid response from provider.");
				}
			}
			else
			{
				string code = "E";
				string text = "Unknown Error";
				if (messages.Count > 0)
				{
					code = messages[0].code;
					text = messages[0].text;
				}
				responseHandle = new UpdateCustomerProfileResponse(false, code, text);
			}
			return responseHandle;
		}

		/// <summary>
		/// Gets a payment profile
		/// </summary>
		/// <param name="getProfileRequest"></param>
		/// <returns>A GetPaymentProfileResponse</returns>
		public override GetPaymentProfileResponse DoGetPaymentProfile(GetPaymentProfileRequest getProfileRequest)
		{
			// Both ids are required, and an empty one throws before the request is built.
			if (string.IsNullOrEmpty(getProfileRequest.CustomerProfileId)) throw new ArgumentNullException("request.CustomerProfileId");
			if (string.IsNullOrEmpty(getProfileRequest.PaymentProfileId)) throw new ArgumentNullException("request.PaymentProfileId");
			Dictionary<string, string> debugReplacements = new Dictionary<string, string>();
			getCustomerPaymentProfileRequest cimRequest = new getCustomerPaymentProfileRequest();
			cimRequest.merchantAuthentication = GetMerchantAuth(debugReplacements);
			cimRequest.customerProfileId = getProfileRequest.CustomerProfileId;
			cimRequest.customerPaymentProfileId = getProfileRequest.PaymentProfileId;
			string requestData = StripEmptyElements(cimRequest.Serialize(Encoding.UTF8));

			//debug
			if (this.UseDebugMode)
			{
				RecordCommunication(this.Name, CommunicationDirection.ApplicationToGateway, requestData, debugReplacements);
			}
			//send data to payment gateway
			string responseData = this.SendRequestToGateway(requestData);
			//debug
			if (this.UseDebugMode)
			{
				RecordCommunication(this.Name, CommunicationDirection.GatewayToApplication, responseData, null);
			}

			getCustomerPaymentProfileResponse response = null;
			try
			{
				response = getCustomerPaymentProfileResponse.Deserialize(responseData);
			}
			catch (InvalidOperationException)
			{
				string responseCode = string.Empty;
				string responseMessage = string.Empty;
				if (IsErrorResponse(responseData, out responseCode, out responseMessage))
				{
					return new GetPaymentProfileResponse(false, responseCode, responseMessage);
				}
				else throw;
			}

			GetPaymentProfileResponse responseHandle = null;
			List<messagesTypeMessage> messages = response.messages.message;
			if (messagesTypeResultCode.Ok == response.messages.resultCode)
			{
				if (messages.Count > 0)
				{
					if (messages[0].code.Equals("I00001"))
					{
						responseHandle = new GetPaymentProfileResponse(true, messages[0].code, messages[0].text);
						// The customer profile id is echoed from the request, while the payment
						// profile id comes from the reply.
						responseHandle.CustomerProfileId = getProfileRequest.CustomerProfileId;
						responseHandle.PaymentProfileId = response.paymentProfile.customerPaymentProfileId;
						PaymentInstrumentData profileData = new PaymentInstrumentData();
						//get first and last names
						customerAddressType billToData = response.paymentProfile.billTo;
						// Names are copied only when the reply carries a billTo block.
						if (billToData != null)
						{
							profileData.FirstName = billToData.firstName;
							profileData.LastName = billToData.lastName;
						}
						//get payment method
						creditCardMaskedType creditCard = response.paymentProfile.payment.Item as creditCardMaskedType;
						// Only card profiles fill the account number, instrument type and
						// expiration. A bank-account profile leaves these unset in the returned
						// instrument data.
						if (creditCard != null)
						{
							profileData.AccountNumber = creditCard.cardNumber;
							// The card number is whatever the gateway returned in its masked card
							// type. The card type string is mapped by GetInstrumentType, and
							// unknown types become Undefined.
							profileData.InstrumentType = GetInstrumentType(creditCard.cardType);
							// Splits the expiration, year-month as it was sent, on '-'; a value without
							// exactly two parts leaves month and year unset.
							string[] expirationStrings = creditCard.expirationDate.Split(new char[] { '-' });
							if ((null != expirationStrings) && (2 == expirationStrings.Length))
							{
								profileData.ExpirationYear = expirationStrings[0];
								profileData.ExpirationMonth = expirationStrings[1];
							}
						}
						responseHandle.PaymentInstrumentData = profileData;
					}
					else
					{
						responseHandle = new GetPaymentProfileResponse(false, messages[0].code, messages[0].text);
					}
				}
				else
				{
					responseHandle = new GetPaymentProfileResponse(false, "E", "Invalid response from provider.");
				}
			}
			else
			{
				string code = "E";
				string text = "Unknown Error";
				if (messages.Count > 0)
				{
					code = messages[0].code;
					text = messages[0].text;
				}
				responseHandle = new GetPaymentProfileResponse(false, code, text);
			}
			return responseHandle;
		}

		/// <summary>
		/// Creates a payment profile
		/// </summary>
		/// <param name="createRequest"></param>
		/// <returns>A CreatePaymentProfileResponse</returns>
		public override CreatePaymentProfileResponse DoCreatePaymentProfile(CreatePaymentProfileRequest createRequest)
		{
			// Both a customer profile id and instrument data are required, and each missing one
			// throws ArgumentNullException.
			string customerProfileId = createRequest.CustomerProfileId;
			if (string.IsNullOrEmpty(customerProfileId)) throw new ArgumentNullException("request.CustomerProfileId");
			PaymentInstrumentData paymentData = createRequest.PaymentInstrumentData;
			if (null == paymentData) throw new ArgumentNullException("request.PaymentInstrumentData");
			Dictionary<string, string> debugReplacements = new Dictionary<string, string>();
			//create the CIM request
			createCustomerPaymentProfileRequest cimRequest = new createCustomerPaymentProfileRequest();
			cimRequest.merchantAuthentication = GetMerchantAuth(debugReplacements);
			//configure the request
			cimRequest.customerProfileId = customerProfileId;
			// ValidateProfile chooses the gateway's liveMode validation; otherwise validation is
			// explicitly set to none.
			if (createRequest.ValidateProfile)
			{
				cimRequest.validationMode = validationModeEnum.liveMode;
			}
			else
			{
				cimRequest.validationMode = validationModeEnum.none;
			}
			//configure the payment profile data
			customerPaymentProfileType paymentProfileData = cimRequest.paymentProfile;
			// As with creating a customer profile, only the instrument's names are sent as billing
			// data, since no order is given.
			paymentProfileData.billTo = GetBillToData(paymentData, null);
			try 
			{ 
				// An unsupported instrument or account type is returned as an "E" failure instead
				// of being thrown.
				paymentProfileData.payment = GetPaymentData(paymentData, debugReplacements); 
			}
			catch (Exception ex)
			{
	            return new CreatePaymentProfileResponse(false, "E", ex.Message);
			}
			paymentProfileData.customerType = GetCustomerType(paymentData.CustomerType);
            paymentProfileData.customerTypeSpecified = true;
			string requestData = StripEmptyElements(cimRequest.Serialize(Encoding.UTF8));

			//debug
			if (this.UseDebugMode)
			{
				RecordCommunication(this.Name, CommunicationDirection.ApplicationToGateway, requestData, debugReplacements);
			}
			//send data to payment gateway
			string responseData = this.SendRequestToGateway(requestData);
			//debug
			if (this.UseDebugMode)
			{
				RecordCommunication(this.Name, CommunicationDirection.GatewayToApplication, responseData, null);
			}

			createCustomerPaymentProfileResponse response = null;
			try
			{
				response = createCustomerPaymentProfileResponse.Deserialize(responseData);
			}
			catch (InvalidOperationException)
			{
				string responseCode = string.Empty;
				string responseMessage = string.Empty;
				if (IsErrorResponse(responseData, out responseCode, out responseMessage))
				{
					return new CreatePaymentProfileResponse(false, responseCode, responseMessage);
				}
				else throw;
			}

			CreatePaymentProfileResponse responseHandle = null;
			List<messagesTypeMessage> messages = response.messages.message;
			if (messagesTypeResultCode.Ok == response.messages.resultCode)
			{
				if (messages.Count > 0)
				{
					if (messages[0].code.Equals("I00001"))
					{
						responseHandle = new CreatePaymentProfileResponse(true, messages[0].code, messages[0].text);
						// The customer profile id is echoed on success, and also on an Ok result
						// with a non-success code, but not for the "E" or non-Ok branches.
						responseHandle.CustomerProfileId = customerProfileId;
						responseHandle.PaymentProfileId = response.customerPaymentProfileId;
					}
					else
					{
						responseHandle = new CreatePaymentProfileResponse(false, messages[0].code, messages[0].text);
						responseHandle.CustomerProfileId = customerProfileId;
					}
				}
				else
				{
					responseHandle = new CreatePaymentProfileResponse(false, "E", "Invalid response from provider.");
				}
			}
			else
			{
				string code = "E";
				string text = "Unknown Error";
				if (messages.Count > 0)
				{
					code = messages[0].code;
					text = messages[0].text;
				}
				responseHandle = new CreatePaymentProfileResponse(false, code, text);
			}
			return responseHandle;
		}

		/// <summary>
		/// Deletes a payment profile
		/// </summary>
		/// <param name="deleteProfileRequest"></param>
		/// <returns>A DeletePaymentProfileResponse</returns>
		public override DeletePaymentProfileResponse DoDeletePaymentProfile(DeletePaymentProfileRequest deleteProfileRequest)
		{
			// Both ids are required; the request carries nothing else but credentials.
			if (string.IsNullOrEmpty(deleteProfileRequest.CustomerProfileId)) throw new ArgumentNullException("request.CustomerProfileId");
			if (string.IsNullOrEmpty(deleteProfileRequest.PaymentProfileId)) throw new ArgumentNullException("request.PaymentProfileId");
			Dictionary<string, string> debugReplacements = new Dictionary<string, string>();
			deleteCustomerPaymentProfileRequest cimRequest = new deleteCustomerPaymentProfileRequest();
			cimRequest.merchantAuthentication = GetMerchantAuth(debugReplacements);
			cimRequest.customerProfileId = deleteProfileRequest.CustomerProfileId;
			cimRequest.customerPaymentProfileId = deleteProfileRequest.PaymentProfileId;
			string requestData = StripEmptyElements(cimRequest.Serialize(Encoding.UTF8));

			//debug
			if (this.UseDebugMode)
			{
				RecordCommunication(this.Name, CommunicationDirection.ApplicationToGateway, requestData, debugReplacements);
			}
			//send data to payment gateway
			string responseData = this.SendRequestToGateway(requestData);
			//debug
			if (this.UseDebugMode)
			{
				RecordCommunication(this.Name, CommunicationDirection.GatewayToApplication, responseData, null);
			}

			deleteCustomerPaymentProfileResponse response = null;
			try
			{
				// Parsing and mapping to DeletePaymentProfileResponse follow the shared
				// profile-operation rules.
				response = deleteCustomerPaymentProfileResponse.Deserialize(responseData);
			}
			catch (InvalidOperationException)
			{
				string responseCode = string.Empty;
				string responseMessage = string.Empty;
				if (IsErrorResponse(responseData, out responseCode, out responseMessage))
				{
					return new DeletePaymentProfileResponse(false, responseCode, responseMessage);
				}
				else throw;
			}

			DeletePaymentProfileResponse responseHandle = null;
			List<messagesTypeMessage> messages = response.messages.message;
			if (messagesTypeResultCode.Ok == response.messages.resultCode)
			{
				if (messages.Count > 0)
				{
					if (messages[0].code.Equals("I00001"))
					{
						responseHandle = new DeletePaymentProfileResponse(true, messages[0].code, messages[0].text);
					}
					else
					{
						responseHandle = new DeletePaymentProfileResponse(false, messages[0].code, messages[0].text);
					}
				}
				else
				{
					responseHandle = new DeletePaymentProfileResponse(false, "E", "Invalid response from provider.");
				}
			}
			else
			{
				string code = "E";
				string text = "Unknown Error";
				if (messages.Count > 0)
				{
					code = messages[0].code;
					text = messages[0].text;
				}
				responseHandle = new DeletePaymentProfileResponse(false, code, text);
			}
			return responseHandle;
		}

		/// <summary>
		/// Updates a payment profile
		/// </summary>
		/// <param name="updateProfileRequest"></param>
		/// <returns>An UpdatePaymentProfileResponse</returns>
		public override UpdatePaymentProfileResponse DoUpdatePaymentProfile(UpdatePaymentProfileRequest updateProfileRequest)
		{
			// Both ids and the instrument data are required, because the update resends the
			// billing names, payment data and customer type.
			if (string.IsNullOrEmpty(updateProfileRequest.CustomerProfileId)) throw new ArgumentNullException("request.CustomerProfileId");
			if (string.IsNullOrEmpty(updateProfileRequest.PaymentProfileId)) throw new ArgumentNullException("request.PaymentProfileId");
			PaymentInstrumentData paymentInstrumentData = updateProfileRequest.PaymentInstrumentData;
			if (null == paymentInstrumentData) throw new ArgumentNullException("request.PaymentInstrumentData");
			Dictionary<string, string> debugReplacements = new Dictionary<string, string>();
			updateCustomerPaymentProfileRequest cimRequest = new updateCustomerPaymentProfileRequest();
			cimRequest.merchantAuthentication = GetMerchantAuth(debugReplacements);
			cimRequest.customerProfileId = updateProfileRequest.CustomerProfileId;
			// The extended profile type is created so the existing payment profile id is sent and
			// the gateway updates it instead of adding one.
			cimRequest.paymentProfile = new customerPaymentProfileExType();
			cimRequest.paymentProfile.customerPaymentProfileId = updateProfileRequest.PaymentProfileId;
			customerPaymentProfileExType paymentProfileData = cimRequest.paymentProfile;
			paymentProfileData.billTo = GetBillToData(paymentInstrumentData, null);
            try
            {
                // GetPaymentData failures become an "E" UpdatePaymentProfileResponse before any
                // gateway call.
                paymentProfileData.payment = GetPaymentData(paymentInstrumentData, debugReplacements);
            }
            catch (Exception ex)
            {
                return new UpdatePaymentProfileResponse(false, "E", ex.Message);
            }
            paymentProfileData.customerType = GetCustomerType(paymentInstrumentData.CustomerType);
            paymentProfileData.customerTypeSpecified = true;
			string requestData = StripEmptyElements(cimRequest.Serialize(Encoding.UTF8));

			//debug
			if (this.UseDebugMode)
			{
				RecordCommunication(this.Name, CommunicationDirection.ApplicationToGateway, requestData, debugReplacements);
			}
			//send data to payment gateway
			string responseData = this.SendRequestToGateway(requestData);
			//debug
			if (this.UseDebugMode)
			{
				RecordCommunication(this.Name, CommunicationDirection.GatewayToApplication, responseData, null);
			}

			updateCustomerPaymentProfileResponse response = null;
			try
			{
				// Parsing and result mapping are the same as in the other payment profile
				// operations.
				response = updateCustomerPaymentProfileResponse.Deserialize(responseData);
			}
			catch (InvalidOperationException)
			{
				string responseCode = string.Empty;
				string responseMessage = string.Empty;
				if (IsErrorResponse(responseData, out responseCode, out responseMessage))
				{
					return new UpdatePaymentProfileResponse(false, responseCode, responseMessage);
				}
				else throw;
			}

			UpdatePaymentProfileResponse responseHandle = null;
			List<messagesTypeMessage> messages = response.messages.message;
			if (messagesTypeResultCode.Ok == response.messages.resultCode)
			{
				if (messages.Count > 0)
				{
					if (messages[0].code.Equals("I00001"))
					{
						responseHandle = new UpdatePaymentProfileResponse(true, messages[0].code, messages[0].text);
					}
					else
					{
						responseHandle = new UpdatePaymentProfileResponse(false, messages[0].code, messages[0].text);
					}
				}
				else
				{
					responseHandle = new UpdatePaymentProfileResponse(false, "E", "Invalid response from provider.");
				}
			}
			else
			{
				string code = "E";
				string text = "Unknown Error";
				if (messages.Count > 0)
				{
					code = messages[0].code;
					text = messages[0].text;
				}
				responseHandle = new UpdatePaymentProfileResponse(false, code, text);
			}
			return responseHandle;
		}

		/// <summary>
		/// Validates a payment profile
		/// </summary>
		/// <param name="validateProfileRequest"></param>
		/// <returns>A ValidatePaymentProfileResponse</returns>
		public override ValidatePaymentProfileResponse DoValidatePaymentProfile(ValidatePaymentProfileRequest validateProfileRequest)
		{
			// Both ids are required; the card code is optional and is left out of the XML when
			// empty, because StripEmptyElements removes it.
			if (string.IsNullOrEmpty(validateProfileRequest.CustomerProfileId)) throw new ArgumentNullException("request.CustomerProfileId");
			if (string.IsNullOrEmpty(validateProfileRequest.PaymentProfileId)) throw new ArgumentNullException("request.PaymentProfileId");
			Dictionary<string, string> debugReplacements = new Dictionary<string, string>();
			validateCustomerPaymentProfileRequest cimRequest = new validateCustomerPaymentProfileRequest();
			cimRequest.merchantAuthentication = GetMerchantAuth(debugReplacements);
			cimRequest.customerProfileId = validateProfileRequest.CustomerProfileId;
			cimRequest.customerPaymentProfileId = validateProfileRequest.PaymentProfileId;
			// The card code is sent for validation and masked in debug logs when present.
			cimRequest.cardCode = validateProfileRequest.CardCode;
			// The replacement is only registered for a non-empty code, matching when the element
			// is actually present in the request.
			if (this.UseDebugMode && !string.IsNullOrEmpty(cimRequest.cardCode)) debugReplacements.Add(cimRequest.cardCode, "xxx");
			string requestData = StripEmptyElements(cimRequest.Serialize(Encoding.UTF8));

			//debug
			if (this.UseDebugMode)
			{
				RecordCommunication(this.Name, CommunicationDirection.ApplicationToGateway, requestData, debugReplacements);
			}
			//send data to payment gateway
			string responseData = this.SendRequestToGateway(requestData);
			//debug
			if (this.UseDebugMode)
			{
				RecordCommunication(this.Name, CommunicationDirection.GatewayToApplication, responseData, null);
			}

			validateCustomerPaymentProfileResponse response = null;
			try
			{
				// Parsing and mapping to ValidatePaymentProfileResponse follow the shared
				// profile-operation rules.
				response = validateCustomerPaymentProfileResponse.Deserialize(responseData);
			}
			catch (InvalidOperationException)
			{
				string responseCode = string.Empty;
				string responseMessage = string.Empty;
				if (IsErrorResponse(responseData, out responseCode, out responseMessage))
				{
					return new ValidatePaymentProfileResponse(false, responseCode, responseMessage);
				}
				else throw;
			}

			ValidatePaymentProfileResponse responseHandle = null;
			List<messagesTypeMessage> messages = response.messages.message;
			if (messagesTypeResultCode.Ok == response.messages.resultCode)
			{
				if (messages.Count > 0)
				{
					if (messages[0].code.Equals("I00001"))
					{
						responseHandle = new ValidatePaymentProfileResponse(true, messages[0].code, messages[0].text);
					}
					else
					{
						responseHandle = new ValidatePaymentProfileResponse(false, messages[0].code, messages[0].text);
					}
				}
				else
				{
					responseHandle = new ValidatePaymentProfileResponse(false, "E", "Invalid response from provider.");
				}
			}
			else
			{
				string code = "E";
				string text = "Unknown Error";
				if (messages.Count > 0)
				{
					code = messages[0].code;
					text = messages[0].text;
				}
				responseHandle = new ValidatePaymentProfileResponse(false, code, text);
			}
			return responseHandle;
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Performs a profile based authorization
		/// </summary>
		/// <param name="authorizeRequest"></param>
		/// <returns></returns>
		private Transaction DoProfileAuthorize(AuthorizeTransactionRequest authorizeRequest, string customerProfileId, string paymentProfileId)
		{
			// Payment and Order are not checked here; both public callers reject null values
			// before calling in.
			Payment payment = authorizeRequest.Payment;
			Order order = payment.Order;
			Dictionary<string, string> debugReplacements = new Dictionary<string, string>();
			createCustomerProfileTransactionRequest cimRequest = new createCustomerProfileTransactionRequest();
			cimRequest.merchantAuthentication = GetMerchantAuth(debugReplacements);
			profileTransOrderType transaction;
			// Electronic checks always use auth-capture. Cards use auth-capture when
			// UseAuthCapture or the request's Capture flag is set, and auth-only otherwise.
			bool isCheckPayment = IsCheckPayment(payment);
			if (isCheckPayment) transaction = new profileTransAuthCaptureType();
			else if (UseAuthCapture || authorizeRequest.Capture) transaction = new profileTransAuthCaptureType();
			else transaction = new profileTransAuthOnlyType();
			// The amount, invoice number, order description and both profile ids are set on
			// whichever transaction type was chosen.
			transaction.amount = authorizeRequest.Amount;
			transaction.order.invoiceNumber = order.OrderNumber.ToString();
			transaction.order.description = StringHelper.RemoveSpecialChars(order.Store.Name) + " Order #" + order.OrderNumber;
			transaction.customerProfileId = customerProfileId;
			transaction.customerPaymentProfileId = paymentProfileId;
			cimRequest.transaction.Item = transaction;
			// The profile transaction API takes the test flag as an extraOptions string, not as a
			// transaction setting like createTransactionRequest.
			if (this.UseTestRequest) cimRequest.extraOptions = "x_test_request=TRUE";
			string requestData = StripEmptyElements(cimRequest.Serialize(Encoding.UTF8));
			if (this.UseDebugMode)
			{
				RecordCommunication(this.Name, CommunicationDirection.ApplicationToGateway, requestData, debugReplacements);
			}
			string responseData = this.SendRequestToGateway(requestData);
			if (this.UseDebugMode)
			{
				RecordCommunication(this.Name, CommunicationDirection.GatewayToApplication, responseData, null);
			}
			string responseCode = string.Empty;
			string responseMessage = string.Empty;
			createCustomerProfileTransactionResponse response = null;
			try
			{
				// A reply that is not a profile transaction response is retried as the generic
				// type and becomes an error transaction with the gateway's code and text.
				response = createCustomerProfileTransactionResponse.Deserialize(responseData);
			}
			catch (InvalidOperationException)
			{
				if (IsErrorResponse(responseData, out responseCode, out responseMessage))
				{
					return Transaction.CreateErrorTransaction(this.PaymentGatewayId, authorizeRequest, responseCode, responseMessage);
				}
				else throw;
			}
			List<messagesTypeMessage> messages = response.messages.message;
			if (messages.Count > 0)
			{
				responseCode = messages[0].code;
				responseMessage = messages[0].text;
			}

			//NOTE: If the transaction was a card declined transaction, we don't want to return null. We want to return a valid response with some information regarding the declined transaction
			//otherwise, there will be no way to gather additional inforamtion about the result (AVS, CVV, etc).
			Transaction requestTransaction;
			if (messagesTypeResultCode.Ok == response.messages.resultCode)
			{	//SUCCESS					
				requestTransaction = new Transaction();
				// The recorded type is AuthorizeCapture for auth-capture configuration or checks;
				// otherwise it is the request's own type, even when the Capture flag alone caused
				// auth-capture to be sent.
				TransactionType authorizeTransactionType = UseAuthCapture || isCheckPayment ? TransactionType.AuthorizeCapture : authorizeRequest.TransactionType;
				requestTransaction.PaymentGatewayId = this.PaymentGatewayId;
				requestTransaction.TransactionType = authorizeTransactionType;
				requestTransaction.ResponseMessage = responseMessage;
				requestTransaction.ResponseCode = responseCode;
				requestTransaction.TransactionDate = LocaleHelper.LocalNow;
				requestTransaction.Amount = authorizeRequest.Amount;
				requestTransaction.RemoteIP = authorizeRequest.RemoteIP;
				// Success also requires the first message to be I00001. Other codes under an Ok
				// result give a Failed transaction with no gateway ids.
				if (messages[0].code.Equals("I00001"))
				{
					requestTransaction.TransactionStatus = TransactionStatus.Successful;
					// directResponse is a comma-separated list. The code reads zero-based fields
					// 4, 5, 6, 38 and 39 into the authorization code, AVS result, provider
					// transaction id, CVV result and CAV result.
					string[] directResponse = response.directResponse.Split(",".ToCharArray());
					requestTransaction.AuthorizationCode = directResponse[4];
					requestTransaction.AVSResultCode = directResponse[5];
					requestTransaction.ProviderTransactionId = directResponse[6];
					requestTransaction.CVVResultCode = directResponse[38];
					requestTransaction.CAVResultCode = directResponse[39];
				}
				else
				{
					requestTransaction.TransactionStatus = TransactionStatus.Failed;
				}
			}
			else
			{
				requestTransaction = Transaction.CreateErrorTransaction(this.PaymentGatewayId, authorizeRequest, responseCode, responseMessage);
			}
			return requestTransaction;
		}

		/// <summary>
		/// Determines if the given response data is an error response and populates corresponding parameters.
		/// </summary>
		/// <param name="responseData">Response received from the gateway</param>
		/// <param name="responseCode">Response code returned if error response</param>
		/// <param name="responseMessage">Response message returned if error response</param>
		/// <returns>true if the response data is an error response</returns>
		private bool IsErrorResponse(string responseData, out string responseCode, out string responseMessage)
		{
			// Both out values start as empty strings, so callers always get defined values, even
			// when parsing fails.
			ANetApiResponse response = null;
			responseCode = string.Empty;
			responseMessage = string.Empty;
			try
			{
				// Any parse failure is swallowed. If parsing succeeds but reading the messages
				// throws, the method still returns true, with whatever code and text were already
				// set.
				response = ANetApiResponse.Deserialize(responseData);
				List<messagesTypeMessage> messages = response.messages.message;
				if (messages.Count > 0)
				{
					responseCode = messages[0].code;
					responseMessage = messages[0].text;
				}
			}
			catch { }
			// True means only that the reply is a well-formed generic API response; the result
			// code inside it is not examined.
			return (null != response);
		}

		/// <summary>
		/// Performs a standard CC authorize
		/// </summary>
		/// <param name="authorizeRequest"></param>
		/// <returns></returns>
		private Transaction DoStandardAuthorize(AuthorizeTransactionRequest authorizeRequest)
		{
			//create the payment data object
			Payment payment = authorizeRequest.Payment;
			// The instrument data is built from the payment's stored account data and instrument
			// type, so payment.PaymentMethod must be set on this path.
			Order order = payment.Order;
			AccountDataDictionary paymentData = new AccountDataDictionary(payment.AccountData);
			PaymentInstrumentData paymentInstrumentData = PaymentInstrumentData.CreateInstance(paymentData, payment.PaymentMethod.PaymentInstrumentType, payment);

			Dictionary<string, string> debugReplacements = new Dictionary<string, string>();
			Transaction requestTransaction;
			createTransactionRequest createRequest = new createTransactionRequest();
			createRequest.merchantAuthentication = GetMerchantAuth(debugReplacements);
			transactionRequestType transactionRequest = createRequest.transactionRequest;
			// The same rule as the profile path: checks and auth-capture configuration or a
			// Capture request all send authCaptureTransaction.
			bool isCheckPayment = IsCheckPayment(payment);
			// E-check payments are always sent as auth-capture.
			bool authCaptureMode = isCheckPayment || UseAuthCapture || authorizeRequest.Capture;
			//set initial or authorize card
			string requestTypeString = authCaptureMode ? "authCaptureTransaction" : "authOnlyTransaction";
			transactionRequest.transactionType = requestTypeString;
			transactionRequest.amount = authorizeRequest.Amount;
			transactionRequest.amountSpecified = true;

			//Set the payment instrument information
			try
			{
				// An unsupported instrument or bank account type becomes an error transaction with
				// code "E" before any request is sent.
				transactionRequest.payment = GetPaymentData(paymentInstrumentData, debugReplacements);
			}
			catch (Exception ex)
			{
				return Transaction.CreateErrorTransaction(this.PaymentGatewayId, authorizeRequest, "E", ex.Message);
			}
			//Set the order information
			transactionRequest.order.invoiceNumber = order.OrderNumber.ToString();
			transactionRequest.order.description = StringHelper.RemoveSpecialChars(order.Store.Name) + " Order #" + order.OrderNumber;

			//Set the billing info
			transactionRequest.billTo = GetBillToData(paymentInstrumentData, order);

			//Set the shipping information
			if (order.Shipments.Count == 1)
			{
				// Shipping details are sent only when the order has exactly one shipment. With
				// none or several, no shipTo block is included.
				OrderShipment shipment = order.Shipments[0];
				nameAndAddressType shipToData = new nameAndAddressType();
				shipToData.firstName = shipment.ShipToFirstName;
				shipToData.lastName = shipment.ShipToLastName;
				shipToData.company = shipment.ShipToCompany;
				shipToData.address = shipment.ShipToAddress1;
				shipToData.city = shipment.ShipToCity;
				shipToData.state = shipment.ShipToProvince;
				shipToData.zip = shipment.ShipToPostalCode;
				shipToData.country = shipment.ShipToCountryCode;
				transactionRequest.shipTo = shipToData;
			}

			//Set the customer info
			customerDataType customerData = transactionRequest.customer;
			// Customer type, billing email and, for a non-zero user id, the customer id are sent
			// with every standard authorization.
			customerData.type = GetCustomerType(paymentInstrumentData.CustomerType);
			customerData.typeSpecified = true;
			customerData.email = order.BillToEmail;
			if (order.UserId != 0) customerData.id = order.UserId.ToString();
			//The driver's license info is only required for certain merchants.
			if (paymentData.ContainsKey("LicenseNumber") && paymentData.ContainsKey("LicenseState") && paymentData.ContainsKey("BirthDate"))
			{
				// All three keys must be present for license data to be sent. A missing key skips
				// the whole block.
				string licenseNumber = paymentData.GetValue("LicenseNumber");
				string licenseState = paymentData.GetValue("LicenseState");
				// DateTime.Parse uses the current culture, and the date is re-sent as
				// year/month/day. For example, an en-US "3/15/1980" becomes "1980/03/15".
				DateTime dateOfBirth = DateTime.Parse(paymentData.GetValue("BirthDate"));
				string formattedBirthDate = dateOfBirth.ToString("yyyy/MM/dd");
				customerData.driversLicense.number = licenseNumber;
				customerData.driversLicense.state = licenseState;
				customerData.driversLicense.dateOfBirth = formattedBirthDate;
				//mask license data for debug
				if (this.UseDebugMode)
				{
					// The license number is replaced by a reference number and the birth date by a
					// fixed pattern in the recorded request.
					debugReplacements.Add(licenseNumber, this.MakeReferenceNumber(licenseNumber));
					debugReplacements.Add(formattedBirthDate, "yyyy/mm/dd");
				}
			}

			//Set the remote IP
			HttpContext context = HttpContext.Current;
			// As with refunds, the IP comes from REMOTE_HOST and is omitted when there is no
			// current HttpContext.
			if (null != context) createRequest.transactionRequest.customerIP = context.Request.ServerVariables["REMOTE_HOST"];

			//set the tax amount
			decimal taxAmount = OrderItemCollection.TotalPrice(order.Items, OrderItemType.Tax);
			//set the shipping amount
			decimal shippingAmount = OrderItemCollection.TotalPrice(order.Items, OrderItemType.Shipping, OrderItemType.Handling);
			//Adding tax and shipping information.
			transactionRequest.tax.amount = Math.Round(taxAmount, 2);
			// The tax above sums the order's Tax items and is rounded to two places. The shipping
			// amount below sums Shipping and Handling items and is sent unrounded.
			transactionRequest.tax.name = "Tax";
			transactionRequest.tax.description = "Tax";
			transactionRequest.shipping.amount = shippingAmount;
			transactionRequest.shipping.name = "Shipping";
			transactionRequest.shipping.description = "Shipping";

			//Set the response type
			transactionRequest.transactionSettings.Add(new CommerceBuilder.Payments.Providers.AnetApiSchema.settingType() { settingName = "duplicateWindow", settingValue = "0" });
			// Duplicate window 0 and, in the test modes, the testRequest flag, as for the other
			// createTransaction calls.
			if (this.UseTestRequest) transactionRequest.transactionSettings.Add(new CommerceBuilder.Payments.Providers.AnetApiSchema.settingType() { settingName = "testRequest", settingValue = "true" });
			string requestData = StripEmptyElements(createRequest.Serialize(Encoding.UTF8));

			//debug
			if (this.UseDebugMode)
			{
				RecordCommunication(this.Name, CommunicationDirection.ApplicationToGateway, requestData, debugReplacements);
			}
			//send data to payment gateway
			string responseData = this.SendRequestToGateway(requestData);
			//debug
			if (this.UseDebugMode)
			{
				RecordCommunication(this.Name, CommunicationDirection.GatewayToApplication, responseData, null);
			}

			string responseCode = string.Empty;
			string responseMessage = string.Empty;
			createTransactionResponse response = null;
			try
			{
				// On a reply of another type, the error transaction is built with the same type
				// rule as for success, the requested amount and the remote IP.
				response = createTransactionResponse.Deserialize(responseData);
			}
			catch (InvalidOperationException)
			{
				if (IsErrorResponse(responseData, out responseCode, out responseMessage))
				{
					TransactionType errTransactionType = UseAuthCapture || isCheckPayment ? TransactionType.AuthorizeCapture : authorizeRequest.TransactionType;
					return Transaction.CreateErrorTransaction(this.PaymentGatewayId, errTransactionType, authorizeRequest.Amount, responseCode, responseMessage, authorizeRequest.RemoteIP);
				}
				else throw;
			}
			
			List<messagesTypeMessage> messages = response.messages.message;
			if (messages.Count > 0)
			{
				responseCode = messages[0].code;
				responseMessage = messages[0].text;
			}

			requestTransaction = new Transaction();
			// The transaction is built before the result is checked, so its type, amount, date and
			// IP are set whatever the outcome.
			TransactionType transactionType = UseAuthCapture || isCheckPayment ? TransactionType.AuthorizeCapture : authorizeRequest.TransactionType;
			requestTransaction.PaymentGatewayId = this.PaymentGatewayId;
			requestTransaction.TransactionType = transactionType;
			requestTransaction.ResponseMessage = responseMessage;
			requestTransaction.ResponseCode = responseCode;
			requestTransaction.TransactionDate = LocaleHelper.LocalNow;
			requestTransaction.Amount = authorizeRequest.Amount;
			requestTransaction.RemoteIP = authorizeRequest.RemoteIP;
			if (messagesTypeResultCode.Ok == response.messages.resultCode)
			{
				// The transaction response's code drives the status: 1 is Successful, 4 is
				// Pending, and anything else, including a value that does not convert, is Failed.
				int responseType = AlwaysConvert.ToInt(response.transactionResponse.responseCode);
                requestTransaction.AuthorizationCode = response.transactionResponse.authCode;
                requestTransaction.AVSResultCode = response.transactionResponse.avsResultCode;
                requestTransaction.CVVResultCode = response.transactionResponse.cvvResultCode;
                // AVS results "P" and "B" are reported as "U". A card with code "Y" keeps it.
                if (requestTransaction.AVSResultCode.Equals("P") || requestTransaction.AVSResultCode.Equals("B")) requestTransaction.AVSResultCode = "U";
				// An empty CVV result is stored as "X", so the field is never left blank on this
				// path.
				if (string.IsNullOrEmpty(requestTransaction.CVVResultCode)) requestTransaction.CVVResultCode = "X";
				requestTransaction.ProviderTransactionId = response.transactionResponse.transId;
				switch (responseType)
				{
					case 1:
						requestTransaction.TransactionStatus = TransactionStatus.Successful;
						break;
					case 4:
						requestTransaction.TransactionStatus = TransactionStatus.Pending;
						break;
					default:
						requestTransaction.TransactionStatus = TransactionStatus.Failed;
						break;
				}
				// For a result that is not Successful, the first transaction-level message
				// replaces the top-level code and text, when one exists.
				if ((TransactionStatus.Successful != requestTransaction.TransactionStatus) && (response.transactionResponse.messages.Count > 0))
				{
					requestTransaction.ResponseCode = response.transactionResponse.messages[0].code;
					requestTransaction.ResponseMessage = response.transactionResponse.messages[0].description;
				}
				return requestTransaction;
			}
			else
			{
				// A non-Ok top-level result becomes an error transaction with the first top-level
				// message, or with empty strings when there are none.
				return Transaction.CreateErrorTransaction(this.PaymentGatewayId, transactionType, authorizeRequest.Amount, responseCode, responseMessage, authorizeRequest.RemoteIP);
			}
		}

		/// <summary>
		/// Sends the given XML request to the Authorize.NET CIM gateway
		/// </summary>
		/// <param name="requestData"></param>
		/// <returns></returns>
		private string SendRequestToGateway(string requestData)
		{
			string responseData;
			// The endpoint follows GatewayMode: the test URL for the two test-server modes, the
			// live URL otherwise. Each call opens a new HttpWebRequest and posts the XML as
			// text/xml.
			HttpWebRequest cimRequest = (HttpWebRequest)WebRequest.Create(this.UseTestGateway ? this.XmlApiTestUrl : this.XmlApiLiveUrl);
			cimRequest.Method = "POST";
			cimRequest.ContentType = "text/xml";
			cimRequest.KeepAlive = true;
			HttpContext context = HttpContext.Current;
			if (null != context)
			{
				// The current page's referer, when there is one, is forwarded with the request.
				string referer = context.Request.ServerVariables["HTTP_REFERER"];
				if (!string.IsNullOrEmpty(referer)) cimRequest.Referer = referer;
			}
			byte[] postData = Encoding.UTF8.GetBytes(requestData);
			// ContentLength is the UTF-8 byte count, not the string length. For example, "é" is
			// one character but two bytes.
			cimRequest.ContentLength = postData.Length;
			using (Stream requestStream = cimRequest.GetRequestStream())
			{
				requestStream.Write(postData, 0, postData.Length);
				requestStream.Close();
			}
			//read transaction result
			using (StreamReader stream = new System.IO.StreamReader(cimRequest.GetResponse().GetResponseStream(), Encoding.UTF8))
			{
				// The whole reply is read as UTF-8. Transport or HTTP error statuses surface as
				// exceptions from GetResponse and reach the caller unhandled.
				responseData = stream.ReadToEnd();
				stream.Close();
			}
			return responseData;
		}

		/// <summary>
		/// Determines if the given transaction is an ECheck transaction
		/// </summary>
		private bool IsCheckPayment(Payment payment)
		{
			// Returns true only for an ElectronicCheck payment method. A null payment or a null
			// payment method counts as not a check.
			if (null != payment)
			{
				if (null != payment.PaymentMethod)
				{
					return payment.PaymentMethod.PaymentInstrumentType == PaymentInstrumentType.ElectronicCheck;
				} 
			}
			return false;
		}

		/// <summary>
		/// Gets the merchant authentication data
		/// </summary>
		/// <returns></returns>
		private merchantAuthenticationType GetMerchantAuth(Dictionary<string, string> debugReplacements)
		{
			// Every request method calls this first, so the credentials and their debug
			// replacements are registered before any card or bank values.
			merchantAuthenticationType merchantAuthentication = new merchantAuthenticationType();
			merchantAuthentication.name = this.MerchantLogin;
			// The schema's choice element is pointed at transactionKey, so Item is serialized as
			// the transaction key.
			merchantAuthentication.ItemElementName = ItemChoiceType.transactionKey;
			merchantAuthentication.Item = this.TransactionKey;
			if (this.UseDebugMode)
			{
				// Both credentials map to the same fixed run of x characters in the recorded
				// traffic.
				debugReplacements.Add(this.MerchantLogin, "xxxxxxxxxx");
				debugReplacements.Add(this.TransactionKey, "xxxxxxxxxx");
			}
			return merchantAuthentication;
		}

		/// <summary>
		/// Returns bill to data based on given profile and order
		/// </summary>
		/// <param name="profileData"></param>
		/// <param name="order"></param>
		/// <returns></returns>
		private customerAddressType GetBillToData(PaymentInstrumentData profileData, Order order)
		{
			// Names come from the instrument data when it is given; the order supplies names only
			// when there is no instrument data.
			customerAddressType billToData = new customerAddressType();
			if (null != profileData)
			{
				billToData.firstName = profileData.FirstName;
				billToData.lastName = profileData.LastName;
			}
			if (null != order)
			{
				// Address, phone and fax come only from the order. With a null order, for example
				// when creating a profile, the result holds just the names.
				if (null == profileData)
				{
					billToData.firstName = order.BillToFirstName;
					billToData.lastName = order.BillToLastName;
				}
				billToData.company = order.BillToCompany;
				billToData.address = order.BillToAddress1;
				billToData.city = order.BillToCity;
				billToData.state = order.BillToProvince;
				billToData.zip = order.BillToPostalCode;
				billToData.country = order.BillToCountryCode;
				billToData.phoneNumber = order.BillToPhone;
				billToData.faxNumber = order.BillToFax;
			}
			return billToData;
		}

		/// <summary>
		/// Gets the payment data based on the given profile data
		/// </summary>
		/// <param name="profileData"></param>
		/// <param name="debugReplacements"></param>
		/// <returns></returns>
		private paymentType GetPaymentData(PaymentInstrumentData profileData, Dictionary<string, string> debugReplacements)
		{
			// Builds the payment block for cards or bank accounts. Other instrument types throw,
			// and the callers turn that into error results.
			paymentType paymentData = new paymentType();
			PaymentInstrumentType paymentInstrumentType = profileData.InstrumentType;
			switch (paymentInstrumentType)
			{
				#region ALLOWED PAYMENT METHODS
				case PaymentInstrumentType.VisaCard:
				case PaymentInstrumentType.MasterCard:
				case PaymentInstrumentType.Discover:
				case PaymentInstrumentType.AmericanExpress:
					{
						string cardnumber = profileData.AccountNumber;
						// In debug mode the card number is registered to be replaced by its
						// reference number in the recorded request.
						if (this.UseDebugMode) debugReplacements.Add(cardnumber, this.MakeReferenceNumber(cardnumber));
						string month = profileData.ExpirationMonth;
						string year = profileData.ExpirationYear;
						// A two-digit year gets a "20" prefix. For example, year "27" and month
						// "05" give expirationDate "2027-05", while a four-digit year is kept as
						// given.
						if (year.Length == 2) year = "20" + year;
						string code = profileData.SecurityCode;
						creditCardType creditCard = new creditCardType();
						creditCard.cardNumber = cardnumber;
						creditCard.expirationDate = year + "-" + month;
						// The security code is sent only when present, and it is shown as "xxx" in
						// debug logs.
						if (!string.IsNullOrEmpty(code))
						{
							creditCard.cardCode = code;
							if (this.UseDebugMode) debugReplacements.Add(code, "xxx");
						}
						paymentData.Item = creditCard;
						break;
					}
				case PaymentInstrumentType.ElectronicCheck:
					{
						// In debug mode both the routing number and the account number are
						// registered to be replaced by reference numbers.
						string routingNumber = profileData.RoutingNumber;
						string accountNumber = profileData.AccountNumber;
						if (this.UseDebugMode)
						{
							debugReplacements.Add(routingNumber, this.MakeReferenceNumber(routingNumber));
							debugReplacements.Add(accountNumber, this.MakeReferenceNumber(accountNumber));
						}
						string accountType = profileData.AccountType;
						// accountType defaults to CHECKING; CHECKING, SAVINGS and BUSINESSCHECKING are
						// accepted in any case, any other value throws.
						if (string.IsNullOrEmpty(accountType)) accountType = "CHECKING";
						string bankName = profileData.BankName;
						string accountName = profileData.AccountHolder;
						bankAccountType bankAccount = new bankAccountType();
						// The comparison is case-insensitive: "savings" and "Savings" both map to
						// savings.
						switch (accountType.ToUpperInvariant())
						{
							case "CHECKING": bankAccount.accountType = bankAccountTypeEnum.checking; break;
							case "SAVINGS": bankAccount.accountType = bankAccountTypeEnum.savings; break;
							case "BUSINESSCHECKING": bankAccount.accountType = bankAccountTypeEnum.businessChecking; break;
							default: throw new Exception("The requested bank account type is not supported: " + accountType);
						}
						bankAccount.accountNumber = accountNumber;
						bankAccount.routingNumber = routingNumber;
						bankAccount.nameOnAccount = accountName;
						bankAccount.bankName = bankName;
						// Every bank payment built here is sent with the WEB e-check type.
						bankAccount.echeckType = echeckTypeEnum.WEB;
						paymentData.Item = bankAccount;
						break;
					}

				#endregion

				#region UNSUPPORTED PAYMENT METHODS
				// NOTE: debit cards are not supported this way - they can be done as credit cards.
				// SEE: http://www.authorize.net/support/CIM_XML_guide.pdf, page 143 for details
				default:
					// The exception message names the instrument type, and callers pass that
					// message back as the failure text.
					throw new Exception("The requested payment instrument is not supported: " + paymentInstrumentType.ToString());
				#endregion
			}
			return paymentData;
		}

		/// <summary>
		/// Returns the equivalent customer type enumeration from the given string value
		/// </summary>
		/// <param name="customerType"></param>
		/// <returns></returns>
		private customerTypeEnum GetCustomerType(string customerType)
		{
			// An empty value means individual. Otherwise the value is lower-cased and trimmed, and
			// only "b" or "business" gives business: " B " maps to business, while "company" maps
			// to individual.
			if (string.IsNullOrEmpty(customerType)) return customerTypeEnum.individual;
			customerType = customerType.ToLower().Trim();
			return "b".Equals(customerType) || "business".Equals(customerType) ? customerTypeEnum.business : customerTypeEnum.individual;
		}

		/// <summary>
		/// Removes all empty elements from the given xml string
		/// </summary>
		/// <param name="xml">xml to clean</param>
		/// <returns></returns>
		private string StripEmptyElements(string xml)
		{
			// Parses the serialized request and removes every element that is self-closing or
			// whose text content is empty or whitespace, then re-renders it.
			XDocument doc = XDocument.Parse(xml);
			// An element's Value includes all its descendants' text, so a parent whose children
			// are all empty is removed as a whole. Example: from a billTo holding firstName "Ann"
			// and an empty company, only company is removed. A billTo holding only empty fields
			// disappears entirely.
			doc.Descendants().Where(e => e.IsEmpty || string.IsNullOrWhiteSpace(e.Value)).Remove();
			return doc.ToString();
		}

		/// <summary>
		/// Gets a value representing if we are using the test gateway
		/// </summary>
		/// <returns></returns>
		private bool UseTestGateway
		{
			get
			{
				// True only for the two test-server modes; any other value, including an undefined
				// cast, selects the live URL.
				return ((GatewayMode == GatewayModeOption.TestServerLiveMode) || (GatewayMode == GatewayModeOption.TestServerTestMode));
			}
		}

		/// <summary>
		/// Gets a value indicating whether the provider should be sending the test request to complete payment data
		/// </summary>
		/// <returns></returns>
		private bool UseTestRequest
		{
			get
			{
				// True for the two test-mode settings on either server. These add the testRequest
				// setting, or the x_test_request extra option for profile transactions.
				return ((GatewayMode == GatewayModeOption.ProductionServerTestMode) || (GatewayMode == GatewayModeOption.TestServerTestMode));
			}
		}

		/// <summary>
		/// Retrieves the equivalent payment instrument type from the given card type string
		/// </summary>
		private PaymentInstrumentType GetInstrumentType(string cardType)
		{
			// Matching ignores case, so "Visa" and "VISA" map to VisaCard. Unrecognised names give
			// Undefined.
			PaymentInstrumentType instrumentType = PaymentInstrumentType.Undefined;
			switch (cardType.ToLower())
			{
				case "visa": instrumentType = PaymentInstrumentType.VisaCard; break;
				case "mastercard": instrumentType = PaymentInstrumentType.MasterCard; break;
				case "americanexpress": instrumentType = PaymentInstrumentType.AmericanExpress; break;
				case "discover": instrumentType = PaymentInstrumentType.Discover; break;
				case "jcb": instrumentType = PaymentInstrumentType.JCB; break;
				case "dinersclub": instrumentType = PaymentInstrumentType.DinersClub; break;
				default: instrumentType = PaymentInstrumentType.Undefined; break;
			}
			return instrumentType;
		}

		#endregion

		/// <summary>
		/// The four modes pair a server with a request mode: 0 is live URL without the test flag, 1
		/// is live URL with it, 2 is test URL without it, and 3 is test URL with it. Initialize
		/// casts the configured integer to this type.
		/// </summary>
		public enum GatewayModeOption
		{
			ProductionServerLiveMode = 0,
			ProductionServerTestMode = 1,
			TestServerLiveMode = 2,
			TestServerTestMode = 3,
		}
	}
}
