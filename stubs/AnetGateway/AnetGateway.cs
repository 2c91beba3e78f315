// Stand-in for the Authorize.Net XML API: a loopback server that answers the requests the payment
// provider sends, from the requests' own data and what earlier requests stored, in memory. It reads
// the XML on its own (System.Xml.Linq), checks element names and order, and approves or declines by
// fixed rules: the Luhn check, the expiration date, a 9-digit routing number, billing zip 46282 declined.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace AnetGateway
{
	public class AnetGatewayServer : IDisposable
	{
		static readonly XNamespace Ns = "AnetApi/xml/v1/schema/AnetApiSchema.xsd";

		// Each element's children in the order the schema requires (a choice's options are listed in a row).
		static readonly Dictionary<string, string[]> ChildOrder = @"
			merchantAuthentication: name transactionKey
			createTransactionRequest: merchantAuthentication refId transactionRequest
			transactionRequest: transactionType amount payment refTransId order tax shipping customer billTo shipTo customerIP transactionSettings
			payment: creditCard bankAccount
			creditCard: cardNumber expirationDate cardCode
			bankAccount: accountType routingNumber accountNumber nameOnAccount echeckType bankName
			order: invoiceNumber description
			tax: amount name description
			shipping: amount name description
			customer: type id email driversLicense
			driversLicense: number state dateOfBirth
			billTo: firstName lastName company address city state zip country phoneNumber faxNumber
			shipTo: firstName lastName company address city state zip country
			transactionSettings: setting
			setting: settingName settingValue
			createCustomerProfileTransactionRequest: merchantAuthentication refId transaction extraOptions
			transaction: profileTransAuthCapture profileTransAuthOnly
			profileTransAuthCapture: amount customerProfileId customerPaymentProfileId order
			profileTransAuthOnly: amount customerProfileId customerPaymentProfileId order
			getCustomerProfileRequest: merchantAuthentication refId customerProfileId
			getCustomerProfileIdsRequest: merchantAuthentication refId
			createCustomerProfileRequest: merchantAuthentication refId profile validationMode
			updateCustomerProfileRequest: merchantAuthentication refId profile
			profile: merchantCustomerId description email paymentProfiles customerProfileId
			paymentProfiles: customerType billTo payment
			paymentProfile: customerType billTo payment customerPaymentProfileId
			deleteCustomerProfileRequest: merchantAuthentication refId customerProfileId
			getCustomerPaymentProfileRequest: merchantAuthentication refId customerProfileId customerPaymentProfileId
			createCustomerPaymentProfileRequest: merchantAuthentication refId customerProfileId paymentProfile validationMode
			updateCustomerPaymentProfileRequest: merchantAuthentication refId customerProfileId paymentProfile validationMode
			deleteCustomerPaymentProfileRequest: merchantAuthentication refId customerProfileId customerPaymentProfileId
			validateCustomerPaymentProfileRequest: merchantAuthentication refId customerProfileId customerPaymentProfileId customerShippingAddressId cardCode validationMode"
			.Split('\n').Where(line => line.Contains(':')).Select(line => line.Split(':'))
			.ToDictionary(parts => parts[0].Trim(), parts => parts[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));

		readonly HttpListener listener = new HttpListener();
		readonly string apiLoginId, transactionKey;
		readonly Dictionary<string, Func<XElement, object[]>> handlers;
		readonly Dictionary<string, CustomerProfile> profiles = new Dictionary<string, CustomerProfile>();
		readonly Dictionary<string, StoredTransaction> transactions = new Dictionary<string, StoredTransaction>();
		readonly Random random = new Random();
		int lastId = 1000;

		public AnetGatewayServer(int port, string apiLoginId, string transactionKey)
		{
			this.apiLoginId = apiLoginId;
			this.transactionKey = transactionKey;
			Url = "http://127.0.0.1:" + port + "/xml/v1/request.api";
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/xml/v1/");
			handlers = new Dictionary<string, Func<XElement, object[]>>
			{
				{ "createTransactionRequest", CreateTransaction },
				{ "createCustomerProfileTransactionRequest", CreateCustomerProfileTransaction },
				{ "createCustomerProfileRequest", CreateCustomerProfile },
				{ "getCustomerProfileRequest", GetCustomerProfile },
				{ "getCustomerProfileIdsRequest", request => new object[] { E("ids", profiles.Keys.Select(id => E("numericString", id))) } },
				{ "updateCustomerProfileRequest", UpdateCustomerProfile },
				{ "deleteCustomerProfileRequest", request => { profiles.Remove(FindProfile(request).Id); return new object[0]; } },
				{ "createCustomerPaymentProfileRequest", CreatePaymentProfile },
				{ "getCustomerPaymentProfileRequest", GetPaymentProfile },
				{ "updateCustomerPaymentProfileRequest", UpdatePaymentProfile },
				{ "deleteCustomerPaymentProfileRequest", DeletePaymentProfile },
				{ "validateCustomerPaymentProfileRequest", ValidatePaymentProfile },
			};
		}

		/// <summary>The address the provider posts to.</summary>
		public string Url { get; private set; }

		public static void Main(string[] args)
		{
			if (args.Length != 3)
			{
				Console.Error.WriteLine("usage: mono AnetGateway.exe PORT API_LOGIN_ID TRANSACTION_KEY");
				Environment.Exit(2);
			}
			AnetGatewayServer server = new AnetGatewayServer(int.Parse(args[0]), args[1], args[2]);
			server.Start();
			Console.WriteLine("Authorize.Net XML API stand-in listening on " + server.Url);
			Thread.Sleep(Timeout.Infinite);
		}

		public void Start()
		{
			listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			listener.Close();
		}

		void Serve()
		{
			while (true)
			{
				HttpListenerContext context;
				try { context = listener.GetContext(); }
				catch (Exception) { return; }
				string body;
				using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
				byte[] answer = new UTF8Encoding(false).GetBytes(Answer(body));
				context.Response.ContentType = "text/xml; charset=utf-8";
				context.Response.ContentLength64 = answer.Length;
				context.Response.OutputStream.Write(answer, 0, answer.Length);
				context.Response.Close();
			}
		}

		/// <summary>
		/// Answers one XML request with the XML response.
		/// </summary>
		public string Answer(string body)
		{
			string responseName = "ErrorResponse";
			try
			{
				XElement request;
				try { request = XElement.Parse(body); }
				catch (XmlException ex) { throw new Fault("E00003", ex.Message, true); }
				string name = request.Name.LocalName;
				if (request.Name.Namespace != Ns || !handlers.ContainsKey(name)) throw new Fault("E00003", "The '" + request.Name.NamespaceName + ":" + name + "' element is not declared.", true);
				CheckOrder(request);
				XElement authentication = Need(request, "merchantAuthentication");
				if (V(authentication, "name") != apiLoginId || V(authentication, "transactionKey") != transactionKey) throw new Fault("E00007", "User authentication failed due to invalid authentication values.", true);
				responseName = name.Substring(0, name.Length - "Request".Length) + "Response";
				lock (transactions)
				{
					return Response(responseName, "Ok", "I00001", "Successful.", handlers[name](request));
				}
			}
			catch (Fault fault)
			{
				return Response(fault.ErrorResponse ? "ErrorResponse" : responseName, "Error", fault.Code, fault.Message, fault.Content);
			}
		}

		static string Response(string root, string resultCode, string code, string text, object[] content)
		{
			XElement messages = E("messages", E("resultCode", resultCode), E("message", E("code", code), E("text", text)));
			return new XDeclaration("1.0", "utf-8", null) + Environment.NewLine + E(root, messages, content);
		}

		static void CheckOrder(XElement element)
		{
			string[] order;
			if (ChildOrder.TryGetValue(element.Name.LocalName, out order))
			{
				int last = -1;
				foreach (XElement child in element.Elements())
				{
					int index = child.Name.Namespace == Ns ? Array.IndexOf(order, child.Name.LocalName) : -1;
					if (index < last) throw new Fault("E00003", "The element '" + element.Name.LocalName + "' in namespace '" + Ns + "' has invalid child element '" + child.Name.LocalName + "' in namespace '" + child.Name.NamespaceName + "'.", true);
					last = index;
					CheckOrder(child);
				}
			}
		}

		static XElement E(string name, params object[] content)
		{
			return new XElement(Ns + name, content);
		}

		static string V(XElement parent, string name)
		{
			return parent == null ? null : (string)parent.Element(Ns + name);
		}

		static XElement Need(XElement parent, string name)
		{
			XElement child = parent.Element(Ns + name);
			if (child == null) throw new Fault("E00003", "The element '" + parent.Name.LocalName + "' in namespace '" + Ns + "' has incomplete content. List of possible elements expected: '" + name + "' in namespace '" + Ns + "'.", true);
			return child;
		}

		static decimal Amount(XElement parent)
		{
			return decimal.Parse(Need(parent, "amount").Value, CultureInfo.InvariantCulture);
		}

		string NextId()
		{
			return (++lastId).ToString();
		}

		CustomerProfile FindProfile(XElement request)
		{
			CustomerProfile profile;
			if (!profiles.TryGetValue(Need(request, "customerProfileId").Value, out profile)) throw new Fault("E00040", "The record cannot be found.");
			return profile;
		}

		static XElement FindPaymentProfile(CustomerProfile profile, XElement holder)
		{
			XElement paymentProfile;
			if (!profile.PaymentProfiles.TryGetValue(Need(holder, "customerPaymentProfileId").Value, out paymentProfile)) throw new Fault("E00040", "The record cannot be found.");
			return paymentProfile;
		}

		/// <summary>
		/// Checks a card or bank account and the billing zip: null when it passes, else the response code, reason code and reason text.
		/// </summary>
		static string[] Check(XElement payment, XElement billTo, string cardCode)
		{
			XElement card = payment.Element(Ns + "creditCard");
			if (card != null)
			{
				string number = Need(card, "cardNumber").Value;
				if (!Luhn(number)) return new[] { "3", "6", "The credit card number is invalid." };
				DateTime expiration;
				if (!Expiration(card, out expiration)) return new[] { "3", "7", "Credit card expiration date is invalid." };
				if (expiration < new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)) return new[] { "3", "8", "The credit card has expired." };
				cardCode = cardCode ?? V(card, "cardCode");
				if (cardCode != null && !Regex.IsMatch(cardCode, @"^\d{3,4}$")) return new[] { "3", "78", "The Card Code (CVV2/CVC2/CID) is invalid." };
			}
			else if (!Regex.IsMatch(V(Need(payment, "bankAccount"), "routingNumber") ?? string.Empty, @"^\d{9}$")) return new[] { "3", "9", "The ABA code is invalid" };
			if (V(billTo, "zip") == "46282") return new[] { "2", "2", "This transaction has been declined." };
			return null;
		}

		/// <summary>
		/// Reads a card's expiration: year-month, as the XML API documents it, or MMYY.
		/// </summary>
		static bool Expiration(XElement card, out DateTime expiration)
		{
			return DateTime.TryParseExact(Need(card, "expirationDate").Value, new[] { "yyyy-M", "MMyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out expiration);
		}

		static bool Luhn(string number)
		{
			if (!Regex.IsMatch(number, @"^\d{13,19}$")) return false;
			int sum = 0;
			for (int i = 0; i < number.Length; i++)
			{
				int digit = number[number.Length - 1 - i] - '0';
				if (i % 2 == 1) digit = digit * 2 > 9 ? digit * 2 - 9 : digit * 2;
				sum += digit;
			}
			return sum % 10 == 0;
		}

		static string CardType(string number)
		{
			Func<int, int> prefix = length => number.Length < length ? -1 : int.Parse(number.Substring(0, length));
			if (number.StartsWith("4")) return "Visa";
			if (prefix(2) >= 51 && prefix(2) <= 55 || prefix(4) >= 2221 && prefix(4) <= 2720) return "MasterCard";
			if (prefix(2) == 34 || prefix(2) == 37) return "AmericanExpress";
			if (prefix(4) == 6011 || prefix(2) == 65) return "Discover";
			if (prefix(2) == 35) return "JCB";
			if (prefix(2) == 36 || prefix(2) == 38 || prefix(3) >= 300 && prefix(3) <= 305) return "DinersClub";
			return "Unknown";
		}

		static string Mask(string number)
		{
			return "XXXX" + (number.Length > 4 ? number.Substring(number.Length - 4) : number);
		}

		/// <summary>
		/// Authorizes an amount on a card or bank account, and keeps the transaction when asked to.
		/// </summary>
		Charge Authorize(XElement payment, XElement billTo, string cardCode, decimal amount, bool capture, bool keep)
		{
			XElement card = payment.Element(Ns + "creditCard");
			string number = Need(card ?? Need(payment, "bankAccount"), card != null ? "cardNumber" : "accountNumber").Value;
			Charge charge = new Charge
			{
				IsCard = card != null,
				Avs = card == null ? "P" : V(billTo, "address") != null && V(billTo, "zip") != null ? "Y" : "B",
				Cvv = (cardCode ?? V(card, "cardCode")) != null ? "M" : "",
				Account = Mask(number),
				CardType = card != null ? CardType(number) : "eCheck",
			};
			string[] refusal = Check(payment, billTo, cardCode);
			if (refusal != null)
			{
				charge.ResponseCode = refusal[0];
				charge.ReasonCode = refusal[1];
				charge.Text = refusal[2];
				return charge;
			}
			charge.AuthCode = new string(Enumerable.Range(0, 6).Select(i => "ABCDEFGHJKLMNPQRSTUVWXYZ0123456789"[random.Next(34)]).ToArray());
			if (keep)
			{
				charge.TransId = NextId();
				transactions[charge.TransId] = new StoredTransaction { Amount = amount, Captured = capture ? amount : 0, LastFour = number.Substring(Math.Max(0, number.Length - 4)) };
			}
			return charge;
		}

		object[] CreateTransaction(XElement request)
		{
			XElement transactionRequest = Need(request, "transactionRequest");
			string type = Need(transactionRequest, "transactionType").Value;
			XElement settings = transactionRequest.Element(Ns + "transactionSettings");
			bool test = settings != null && settings.Elements(Ns + "setting").Any(setting => V(setting, "settingName") == "testRequest" && V(setting, "settingValue") == "true");
			Charge charge;
			if (type == "authOnlyTransaction" || type == "authCaptureTransaction")
			{
				XElement payment = Need(transactionRequest, "payment");
				charge = Authorize(payment, transactionRequest.Element(Ns + "billTo"), null, Amount(transactionRequest), type == "authCaptureTransaction", !test);
			}
			else
			{
				// Every other transactionType also needs a refTransId here, and when that
				// transaction is stored and not voided it gets E00003. The real Authorize.Net API
				// also accepts further types such as captureOnlyTransaction.
				string refTransId = Need(transactionRequest, "refTransId").Value;
				StoredTransaction stored;
				transactions.TryGetValue(refTransId, out stored);
				charge = new Charge { TransId = refTransId };
				string[] refusal = null;
				if (stored == null) refusal = new[] { "16", "The transaction cannot be found." };
				else if (stored.Voided) refusal = new[] { "310", "This transaction has already been voided." };
				else if (type == "priorAuthCaptureTransaction")
				{
					decimal amount = transactionRequest.Element(Ns + "amount") == null ? stored.Amount : Amount(transactionRequest);
					if (stored.Captured > 0) refusal = new[] { "311", "This transaction has already been captured." };
					else if (amount > stored.Amount) refusal = new[] { "47", "The amount requested for settlement cannot be greater than the original amount authorized." };
					else if (!test) stored.Captured = amount;
				}
				else if (type == "refundTransaction")
				{
					// A refund is allowed as soon as the transaction has a captured amount. The
					// real Authorize.Net gateway refuses a refund against a transaction that has
					// not settled yet, with reason 54.
					decimal amount = Amount(transactionRequest);
					XElement card = transactionRequest.Element(Ns + "payment")?.Element(Ns + "creditCard");
					string number = V(card, "cardNumber");
					if (stored.Captured == 0 || stored.Credit || number != null && !number.EndsWith(stored.LastFour)) refusal = new[] { "54", "The referenced transaction does not meet the criteria for issuing a credit." };
					else if (card != null && !Expiration(card, out DateTime _)) refusal = new[] { "7", "Credit card expiration date is invalid." };
					else if (stored.Refunded + amount > stored.Captured) refusal = new[] { "55", "The sum of credits against the referenced transaction would exceed the original debit amount." };
					else if (!test)
					{
						stored.Refunded += amount;
						charge.TransId = NextId();
						transactions[charge.TransId] = new StoredTransaction { Amount = amount, Captured = amount, Credit = true, LastFour = stored.LastFour };
					}
				}
				else if (type == "voidTransaction")
				{
					if (!test) stored.Voided = true;
				}
				else throw new Fault("E00003", "The value '" + type + "' is invalid for the element 'transactionType'.", true);
				if (refusal != null)
				{
					charge.ResponseCode = "3";
					charge.ReasonCode = refusal[0];
					charge.Text = refusal[1];
				}
				if (stored != null) charge.Account = "XXXX" + stored.LastFour;
			}
			if (test)
			{
				charge.TransId = "0";
				charge.Text = "(TESTMODE) " + charge.Text;
			}
			XElement transactionResponse = E("transactionResponse",
				E("responseCode", charge.ResponseCode), E("authCode", charge.AuthCode), E("avsResultCode", charge.Avs), E("cvvResultCode", charge.Cvv),
				E("cavvResultCode", ""), E("transId", charge.TransId), E("testRequest", test ? "1" : "0"), E("accountNumber", charge.Account), E("accountType", charge.CardType),
				E("messages", E("message", E("code", charge.ReasonCode), E("description", charge.Text))));
			if (charge.ResponseCode != "1") throw new Fault("E00027", "The transaction was unsuccessful.", false, transactionResponse);
			return new object[] { transactionResponse };
		}

		object[] CreateCustomerProfileTransaction(XElement request)
		{
			XElement transaction = Need(request, "transaction").Elements().FirstOrDefault();
			if (transaction == null) throw new Fault("E00003", "The element 'transaction' in namespace '" + Ns + "' has incomplete content.", true);
			bool capture = transaction.Name.LocalName == "profileTransAuthCapture";
			bool test = (V(request, "extraOptions") ?? string.Empty).IndexOf("x_test_request=TRUE", StringComparison.OrdinalIgnoreCase) >= 0;
			CustomerProfile profile = FindProfile(transaction);
			XElement paymentProfile = FindPaymentProfile(profile, transaction);
			decimal amount = Amount(transaction);
			Charge charge = Authorize(paymentProfile.Element(Ns + "payment"), paymentProfile.Element(Ns + "billTo"), null, amount, capture, !test);
			if (test) charge.Text = "(TESTMODE) " + charge.Text;
			XElement order = transaction.Element(Ns + "order");
			object[] content = { DirectResponse(charge, amount, capture ? "auth_capture" : "auth_only", V(order, "invoiceNumber"), V(order, "description"), profile.MerchantCustomerId) };
			if (charge.ResponseCode != "1") throw new Fault("E00027", charge.Text, false, content);
			return content;
		}

		/// <summary>
		/// The comma-separated direct response, with the fields in Authorize.Net's order.
		/// </summary>
		static XElement DirectResponse(Charge charge, decimal amount, string type, string invoiceNumber, string description, string customerId)
		{
			string[] fields = Enumerable.Repeat(string.Empty, 68).ToArray();
			string[] given = { charge.ResponseCode, "1", charge.ReasonCode, charge.Text, charge.AuthCode, charge.Avs, charge.TransId, invoiceNumber, description, amount.ToString("0.00", CultureInfo.InvariantCulture), charge.IsCard ? "CC" : "ECHECK", type, customerId };
			given.CopyTo(fields, 0);
			fields[38] = charge.Cvv;
			fields[50] = charge.Account;
			fields[51] = charge.CardType;
			return E("directResponse", string.Join(",", fields.Select(field => (field ?? string.Empty).Replace(",", " "))));
		}

		object[] CreateCustomerProfile(XElement request)
		{
			XElement profileData = Need(request, "profile");
			CustomerProfile profile = new CustomerProfile { MerchantCustomerId = V(profileData, "merchantCustomerId"), Email = V(profileData, "email"), Description = V(profileData, "description") };
			CustomerProfile duplicate = profiles.Values.FirstOrDefault(other => other.MerchantCustomerId == profile.MerchantCustomerId && other.Email == profile.Email && other.Description == profile.Description);
			if (duplicate != null) throw new Fault("E00039", "A duplicate record with ID " + duplicate.Id + " already exists.");
			List<XElement> paymentProfiles = profileData.Elements(Ns + "paymentProfiles").ToList();
			foreach (XElement paymentProfile in paymentProfiles) Validate(request, paymentProfile);
			profile.Id = NextId();
			profiles[profile.Id] = profile;
			return new object[] { E("customerProfileId", profile.Id), E("customerPaymentProfileIdList", paymentProfiles.Select(paymentProfile => E("numericString", Store(profile, paymentProfile)))) };
		}

		/// <summary>
		/// In validationMode liveMode or testMode, checks a new payment profile's card and refuses it with E00027 when it fails.
		/// </summary>
		string Validate(XElement request, XElement paymentProfile)
		{
			// Here testMode runs the same checks as liveMode, including the zip 46282 decline. In
			// the real Authorize.Net API, testMode only validates the fields and sends no
			// authorization to the processor.
			string mode = V(request, "validationMode");
			if (mode != "liveMode" && mode != "testMode") return null;
			Charge charge = Authorize(Need(paymentProfile, "payment"), paymentProfile.Element(Ns + "billTo"), null, 0, false, false);
			if (charge.ResponseCode != "1") throw new Fault("E00027", charge.Text);
			return DirectResponse(charge, 0, "auth_only", null, null, null).Value;
		}

		string Store(CustomerProfile profile, XElement paymentProfile, string id = null)
		{
			id = id ?? NextId();
			profile.PaymentProfiles[id] = new XElement(Ns + "paymentProfile", paymentProfile.Element(Ns + "customerType"), paymentProfile.Element(Ns + "billTo"), Need(paymentProfile, "payment"));
			return id;
		}

		object[] GetCustomerProfile(XElement request)
		{
			CustomerProfile profile = FindProfile(request);
			return new object[] { E("profile", E("merchantCustomerId", profile.MerchantCustomerId), E("description", profile.Description), E("email", profile.Email), E("customerProfileId", profile.Id)) };
		}

		object[] UpdateCustomerProfile(XElement request)
		{
			XElement profileData = Need(request, "profile");
			CustomerProfile profile = FindProfile(profileData);
			profile.MerchantCustomerId = V(profileData, "merchantCustomerId");
			profile.Email = V(profileData, "email");
			profile.Description = V(profileData, "description");
			return new object[0];
		}

		object[] CreatePaymentProfile(XElement request)
		{
			CustomerProfile profile = FindProfile(request);
			XElement paymentProfile = Need(request, "paymentProfile");
			string validation = Validate(request, paymentProfile);
			return new object[] { E("customerProfileId", profile.Id), E("customerPaymentProfileId", Store(profile, paymentProfile)), validation == null ? null : E("validationDirectResponse", validation) };
		}

		object[] GetPaymentProfile(XElement request)
		{
			XElement stored = FindPaymentProfile(FindProfile(request), request);
			XElement payment = new XElement(stored.Element(Ns + "payment"));
			XElement card = payment.Element(Ns + "creditCard");
			if (card != null)
			{
				string number = V(card, "cardNumber");
				card.ReplaceNodes(E("cardNumber", Mask(number)), card.Element(Ns + "expirationDate"), E("cardType", CardType(number)));
			}
			foreach (XElement number in payment.Descendants().Where(element => element.Name == Ns + "routingNumber" || element.Name == Ns + "accountNumber")) number.Value = Mask(number.Value);
			return new object[] { E("paymentProfile", stored.Element(Ns + "customerType"), stored.Element(Ns + "billTo"), E("customerProfileId", V(request, "customerProfileId")), E("customerPaymentProfileId", V(request, "customerPaymentProfileId")), payment) };
		}

		object[] UpdatePaymentProfile(XElement request)
		{
			CustomerProfile profile = FindProfile(request);
			XElement paymentProfile = Need(request, "paymentProfile");
			FindPaymentProfile(profile, paymentProfile);
			Validate(request, paymentProfile);
			Store(profile, paymentProfile, V(paymentProfile, "customerPaymentProfileId"));
			return new object[0];
		}

		object[] DeletePaymentProfile(XElement request)
		{
			CustomerProfile profile = FindProfile(request);
			FindPaymentProfile(profile, request);
			profile.PaymentProfiles.Remove(V(request, "customerPaymentProfileId"));
			return new object[0];
		}

		object[] ValidatePaymentProfile(XElement request)
		{
			XElement paymentProfile = FindPaymentProfile(FindProfile(request), request);
			Charge charge = Authorize(paymentProfile.Element(Ns + "payment"), paymentProfile.Element(Ns + "billTo"), V(request, "cardCode"), 0, false, false);
			object[] content = { DirectResponse(charge, 0, "auth_only", null, null, null) };
			if (charge.ResponseCode != "1") throw new Fault("E00027", charge.Text, false, content);
			return content;
		}

		class Fault : Exception
		{
			public Fault(string code, string text, bool errorResponse = false, params object[] content) : base(text)
			{
				Code = code;
				ErrorResponse = errorResponse;
				Content = content;
			}
			public string Code { get; private set; }
			public bool ErrorResponse { get; private set; }
			public object[] Content { get; private set; }
		}

		class Charge
		{
			public string ResponseCode = "1", ReasonCode = "1", Text = "This transaction has been approved.", AuthCode = "", Avs = "", Cvv = "", TransId = "0", Account = "", CardType = "";
			public bool IsCard;
		}

		class CustomerProfile
		{
			public string Id, MerchantCustomerId, Email, Description;
			public Dictionary<string, XElement> PaymentProfiles = new Dictionary<string, XElement>();
		}

		class StoredTransaction
		{
			public decimal Amount, Captured, Refunded;
			public bool Voided, Credit;
			public string LastFour;
		}
	}
}
