/*
 * Supplies what the tests need from the store: one local AnetGatewayServer on a free loopback
 * port, providers initialized with settings that point at it, and sample orders, payments, cards
 * and customers. Most tests go through the extension methods Authorize, Capture and NewCustomer,
 * which wrap the provider's Do* calls in the request objects. Logged returns only the debug log
 * text that an action appended, by remembering the file length before the action runs.
 */
using System;
using Xunit;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AnetGateway;
using CommerceBuilder.Common;
using CommerceBuilder.Orders;
using CommerceBuilder.Payments;
using CommerceBuilder.Payments.Providers.AuthorizeNetCIM;
using CommerceBuilder.Users;

// The debug log is one file that several tests read.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Does the store's part for the tests: the gateway stand-in on a free loopback port, providers
/// initialized as the store initializes them, and the orders and payments the store hands over.
/// </summary>
static class Host
{
	/// <summary>
	/// These are the credentials the local server is started with; Provider passes both unless a
	/// test overrides the key.
	/// </summary>
	public const string Login = "test-login", Key = "test-key-5071";
	/// <summary>
	/// An expiry three years past the current year keeps the test cards unexpired whenever the
	/// tests run.
	/// </summary>
	public static readonly string Year = (DateTime.Today.Year + 3).ToString();
	/// <summary>
	/// Account data is a URL-encoded name/value string; tests append fields such as SecurityCode or
	/// AccountType with "&amp;".
	/// </summary>
	public static readonly string Visa = "AccountNumber=4111111111111111&ExpirationMonth=03&ExpirationYear=" + Year;
	public const string Check = "AccountHolder=Jane+Doe&RoutingNumber=123456789&AccountNumber=000123456";
	/// <summary>
	/// A static readonly field is initialized once, on first use of Host, so every test talks to
	/// the same server and sees the profiles and transactions left by earlier tests.
	/// </summary>
	public static readonly AnetGatewayServer Gateway = StartGateway();
	/// <summary>
	/// Shared counter so each NewCustomer call gets a distinct user id, starting at 1.
	/// </summary>
	static int lastUserId;

	static AnetGatewayServer StartGateway()
	{
		// Binding to port 0 lets the operating system pick a free port; the probe is stopped so
		// the gateway can bind that port itself.
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		AnetGatewayServer gateway = new AnetGatewayServer(port, Login, Key);
		gateway.Start();
		return gateway;
	}

	/// <summary>
	/// Defaults give a working live-mode provider with the right key and no debug log; a null url
	/// means both gateway URLs point at the local server.
	/// </summary>
	public static AuthNetCIMProvider Provider(string gatewayMode = "2", string transactionKey = Key, bool debug = false, string url = null)
	{
		// The store name is set before Initialize because it is the fallback for an empty
		// StoreIdentifier and shows up as a customer profile's description.
		AbleContext.Current.Store.Name = "Test Store";
		AuthNetCIMProvider provider = new AuthNetCIMProvider();
		provider.Initialize(1, new Dictionary<string, string>
		{
			{ "MerchantLogin", Login }, { "TransactionKey", transactionKey }, { "GatewayMode", gatewayMode }, { "UseDebugMode", debug.ToString() },
			{ "XmlApiLiveUrl", url ?? Gateway.Url }, { "XmlApiTestUrl", url ?? Gateway.Url },
		});
		return provider;
	}

	public static Payment Payment(decimal amount, string accountData, PaymentInstrumentType type = PaymentInstrumentType.VisaCard, string zip = "12345", string address = "1 Main St")
	{
		// Billing address and postal code come from the parameters so tests can vary them to steer
		// AVS results and declines.
		Order order = new Order { OrderNumber = 1001, UserId = 7, User = new User { Id = 7 }, Store = AbleContext.Current.Store, BillToFirstName = "Jane", BillToLastName = "Doe", BillToAddress1 = address, BillToPostalCode = zip, BillToEmail = "jane@example.com" };
		order.Shipments.Add(new OrderShipment { ShipToFirstName = "Jane", ShipToCity = "Springfield" });
		order.Items.Add(new OrderItem { OrderItemType = OrderItemType.Tax, Price = 1.25m });
		return new Payment { Order = order, Amount = amount, AccountData = accountData, PaymentMethod = new PaymentMethod { PaymentInstrumentType = type } };
	}

	public static Transaction Authorize(this AuthNetCIMProvider provider, Payment payment, bool capture = false)
	{
		// The request takes the payment plus a fixed address string; capture selects
		// authorize-and-capture instead of authorize only.
		return provider.DoAuthorize(new AuthorizeTransactionRequest(payment, "10.0.0.1") { Capture = capture });
	}

	public static Transaction Capture(this AuthNetCIMProvider provider, Transaction authorization, decimal amount)
	{
		return provider.DoCapture(new CaptureTransactionRequest { AuthorizeTransaction = authorization, Amount = amount });
	}

	public static PaymentInstrumentData Card(string number = "4111111111111111", PaymentInstrumentType type = PaymentInstrumentType.VisaCard)
	{
		return new PaymentInstrumentData { FirstName = "Jane", LastName = "Doe", AccountNumber = number, ExpirationMonth = "03", ExpirationYear = Year, InstrumentType = type };
	}

	public static CreateCustomerProfileResponse NewCustomer(this AuthNetCIMProvider provider, PaymentInstrumentData card = null)
	{
		// Interlocked keeps the ids distinct even if calls overlap.
		User user = new User { Id = Interlocked.Increment(ref lastUserId), LoweredEmail = "shopper@example.com" };
		// A payment profile is created along with the customer only when a card is given.
		return provider.DoCreateCustomerProfile(new CreateCustomerProfileRequest { User = user, CreatePaymentProfile = card != null, PaymentInstrumentData = card });
	}

	/// <summary>
	/// Runs the action and returns what it added to the provider's debug log.
	/// </summary>
	public static string Logged(Action action)
	{
		string log = PaymentProviderBase.GetLogFile("Authorize.NET CIM");
		// A missing log counts as empty, so the whole file is returned once the action creates it.
		long start = File.Exists(log) ? new FileInfo(log).Length : 0;
		action();
		// Skipping the earlier length leaves only the text this action appended.
		return File.ReadAllText(log).Substring((int)start);
	}

	public static Payment ProfilePayment(decimal amount, CreateCustomerProfileResponse customer)
	{
		// No account data, because the charge uses the stored customer and payment profile ids
		// instead.
		Payment payment = Payment(amount, null);
		payment.PaymentProfile = new GatewayPaymentProfile { CustomerProfileId = customer.CustomerProfileId, PaymentProfileId = customer.PaymentProfileId };
		return payment;
	}
}
