/*
 * Runs each provider operation end to end against the local gateway: authorizing cards, e-checks
 * and saved profiles, capturing, refunding, voiding, charging a subscription, keeping customer and
 * payment profiles, and writing the debug log. Each assertion checks the Transaction or response
 * that the provider builds from the gateway's answer. The gateway keeps state across tests, so
 * each test makes its own customers and authorizations rather than relying on ids from another
 * test.
 */
using CommerceBuilder.Orders;
using CommerceBuilder.Payments;
using CommerceBuilder.Payments.Providers.AuthorizeNetCIM;
using Xunit;

/// <summary>
/// One test for each job, through the provider and the gateway stand-in.
/// </summary>
public class JobTests
{
	/// <summary>
	/// xUnit builds a new instance for each test, so each test gets a freshly initialized provider.
	/// </summary>
	readonly AuthNetCIMProvider provider = Host.Provider();

	[Fact]
	public void AuthorizesACardThenAuthorizesAndCaptures()
	{
		// The security code is appended so the response carries a CVV result, expected as "M"
		// below.
		Transaction authorization = provider.Authorize(Host.Payment(40m, Host.Visa + "&SecurityCode=123"));
		Assert.Equal(TransactionStatus.Successful, authorization.TransactionStatus);
		Assert.Equal(TransactionType.Authorize, authorization.TransactionType);
		Assert.Equal(40m, authorization.Amount);
		Assert.Equal("Y", authorization.AVSResultCode);
		Assert.Equal("M", authorization.CVVResultCode);
		Assert.Equal(6, authorization.AuthorizationCode.Length);
		// With capture set, the result is AuthorizeCapture and gets its own provider transaction
		// id.
		Transaction sale = provider.Authorize(Host.Payment(15m, Host.Visa), capture: true);
		Assert.Equal(TransactionStatus.Successful, sale.TransactionStatus);
		Assert.Equal(TransactionType.AuthorizeCapture, sale.TransactionType);
		Assert.NotEqual(authorization.ProviderTransactionId, sale.ProviderTransactionId);
		// The sale is already captured, so capturing it again must fail.
		Assert.Equal(TransactionStatus.Failed, provider.Capture(sale, 15m).TransactionStatus);
	}

	[Fact]
	public void AuthorizesAnECheckAsAuthorizeCapture()
	{
		// An e-check comes back as AuthorizeCapture even though capture was not requested, so a
		// later capture fails.
		Transaction sale = provider.Authorize(Host.Payment(12m, Host.Check, PaymentInstrumentType.ElectronicCheck));
		Assert.Equal(TransactionStatus.Successful, sale.TransactionStatus);
		Assert.Equal(TransactionType.AuthorizeCapture, sale.TransactionType);
		Assert.Equal(TransactionStatus.Failed, provider.Capture(sale, 12m).TransactionStatus);
	}

	[Fact]
	public void AuthorizesASavedPaymentProfile()
	{
		CreateCustomerProfileResponse customer = provider.NewCustomer(Host.Card());
		Transaction authorization = provider.Authorize(Host.ProfilePayment(30m, customer));
		Assert.Equal(TransactionStatus.Successful, authorization.TransactionStatus);
		Assert.Equal(TransactionType.Authorize, authorization.TransactionType);
		Assert.Equal(6, authorization.AuthorizationCode.Length);
		// A profile charge carries no billing address in the payment data, and the expected AVS
		// code differs from the card case ("B" rather than "Y").
		Assert.Equal("B", authorization.AVSResultCode);
		// An authorization made against a saved profile can be captured like one made with a card.
		Assert.Equal(TransactionStatus.Successful, provider.Capture(authorization, 30m).TransactionStatus);
	}

	[Fact]
	public void AuthorizeNextChargesTheSubscriptionsProfileAsRecurring()
	{
		CreateCustomerProfileResponse customer = provider.NewCustomer(Host.Card());
		// The subscription needs only the payment profile; the zero-amount payment exists just to
		// build it.
		Subscription subscription = new Subscription { PaymentProfile = Host.ProfilePayment(0m, customer).PaymentProfile };
		AuthorizeNextTransactionResponse response = provider.DoAuthorizeNext(new AuthorizeNextTransactionRequest { Payment = Host.Payment(9.99m, null), Subscription = subscription, Capture = true });
		// Charging through a subscription is reported as Recurring processing.
		Assert.Equal(PaymentProcessingType.Recurring, response.PaymentProcessingType);
		Assert.Equal(TransactionStatus.Successful, response.Transaction.TransactionStatus);
		Assert.Equal(9.99m, response.Transaction.Amount);
		// Capture was set on the request, so the charge is already captured and a second capture
		// fails.
		Assert.Equal(TransactionStatus.Failed, provider.Capture(response.Transaction, 9.99m).TransactionStatus);
	}

	[Fact]
	public void CapturesPartThenRefundsPartOfIt()
	{
		Transaction authorization = provider.Authorize(Host.Payment(50m, Host.Visa));
		// Capturing 30 of the 50 authorized is a partial capture; the capture transaction carries
		// 30.
		Transaction capture = provider.Capture(authorization, 30m);
		Assert.Equal(TransactionStatus.Successful, capture.TransactionStatus);
		Assert.Equal(TransactionType.Capture, capture.TransactionType);
		Assert.Equal(30m, capture.Amount);
		// The refund request carries the card number and expiry along with the capture it refers
		// to.
		RefundTransactionRequest refund = new RefundTransactionRequest { Payment = Host.Payment(50m, Host.Visa), CaptureTransaction = capture, Amount = 10m, CardNumber = "4111111111111111", ExpirationMonth = "03", ExpirationYear = Host.Year };
		Transaction credit = provider.DoRefund(refund);
		Assert.Equal(TransactionStatus.Successful, credit.TransactionStatus);
		Assert.Equal(TransactionType.Refund, credit.TransactionType);
		// Reusing the request: 10 of the 30 captured is already refunded, so 25 more would reach
		// 35, and the refund is expected to fail with E00027.
		refund.Amount = 25m;
		Transaction tooMuch = provider.DoRefund(refund);
		Assert.Equal(TransactionStatus.Failed, tooMuch.TransactionStatus);
		Assert.Equal("E00027", tooMuch.ResponseCode);
	}

	[Fact]
	public void VoidsAnAuthorization()
	{
		Transaction authorization = provider.Authorize(Host.Payment(20m, Host.Visa));
		VoidTransactionRequest request = new VoidTransactionRequest { Payment = Host.Payment(20m, Host.Visa), AuthorizeTransaction = authorization, Amount = 20m };
		Transaction voided = provider.DoVoid(request);
		Assert.Equal(TransactionStatus.Successful, voided.TransactionStatus);
		Assert.Equal(TransactionType.Void, voided.TransactionType);
		// A second void of the same authorization fails, and so does capturing the voided
		// authorization.
		Assert.Equal(TransactionStatus.Failed, provider.DoVoid(request).TransactionStatus);
		Assert.Equal(TransactionStatus.Failed, provider.Capture(authorization, 20m).TransactionStatus);
	}

	[Fact]
	public void KeepsCustomerProfiles()
	{
		CreateCustomerProfileResponse customer = provider.NewCustomer();
		Assert.True(customer.Successful);
		// Without a card the expected response code is "OK-50" and there is no payment profile id;
		// with a card it is "OK-100" with an id.
		Assert.Equal("OK-50", customer.ResponseCode);
		Assert.Null(customer.PaymentProfileId);
		CreateCustomerProfileResponse withCard = provider.NewCustomer(Host.Card());
		Assert.Equal("OK-100", withCard.ResponseCode);
		Assert.NotNull(withCard.PaymentProfileId);
		GetCustomerProfileResponse read = provider.DoGetCustomerProfile(new GetCustomerProfileRequest { CustomerProfileId = customer.CustomerProfileId });
		Assert.Equal(customer.CustomerProfileId, read.CustomerProfileId);
		Assert.Equal("shopper@example.com", read.Email);
		// The description read back is the store name set by Host.Provider.
		Assert.Equal("Test Store", read.Description);
		Assert.Contains(customer.CustomerProfileId, provider.DoGetCustomerProfileIds(new GetCustomerProfileIdsRequest()).CustomerIds);
		// The update replaces the email; the profile id stays the same.
		UpdateCustomerProfileRequest update = new UpdateCustomerProfileRequest { CustomerProfileId = customer.CustomerProfileId, User = new CommerceBuilder.Users.User { Id = 9, LoweredEmail = "new@example.com" } };
		Assert.True(provider.DoUpdateCustomerProfile(update).Successful);
		Assert.Equal("new@example.com", provider.DoGetCustomerProfile(new GetCustomerProfileRequest { CustomerProfileId = customer.CustomerProfileId }).Email);
		Assert.True(provider.DoDeleteCustomerProfile(new DeleteCustomerProfileRequest { CustomerProfileId = customer.CustomerProfileId }).Successful);
		// After the delete, the profile no longer appears in the id list.
		Assert.DoesNotContain(customer.CustomerProfileId, provider.DoGetCustomerProfileIds(new GetCustomerProfileIdsRequest()).CustomerIds);
	}

	[Fact]
	public void KeepsPaymentProfiles()
	{
		string customerId = provider.NewCustomer().CustomerProfileId;
		CreatePaymentProfileResponse created = provider.DoCreatePaymentProfile(new CreatePaymentProfileRequest { CustomerProfileId = customerId, PaymentInstrumentData = Host.Card("5424000000000015", PaymentInstrumentType.MasterCard), ValidateProfile = true });
		Assert.True(created.Successful);
		GetPaymentProfileRequest get = new GetPaymentProfileRequest { CustomerProfileId = customerId, PaymentProfileId = created.PaymentProfileId };
		PaymentInstrumentData card = provider.DoGetPaymentProfile(get).PaymentInstrumentData;
		// The card number is read back masked to its last four digits.
		Assert.Equal("XXXX0015", card.AccountNumber);
		Assert.Equal(PaymentInstrumentType.MasterCard, card.InstrumentType);
		Assert.Equal("03", card.ExpirationMonth);
		Assert.Equal(Host.Year, card.ExpirationYear);
		Assert.Equal("Jane", card.FirstName);
		UpdatePaymentProfileRequest update = new UpdatePaymentProfileRequest { CustomerProfileId = customerId, PaymentProfileId = created.PaymentProfileId, PaymentInstrumentData = Host.Card("378282246310005", PaymentInstrumentType.AmericanExpress) };
		Assert.True(provider.DoUpdatePaymentProfile(update).Successful);
		// Updating with a different card changes the instrument type read back under the same
		// payment profile id.
		Assert.Equal(PaymentInstrumentType.AmericanExpress, provider.DoGetPaymentProfile(get).PaymentInstrumentData.InstrumentType);
		// A debug provider is used so the validation request lands in the log, where the card code
		// must appear masked.
		string validated = Host.Logged(() => Assert.True(Host.Provider(debug: true).DoValidatePaymentProfile(new ValidatePaymentProfileRequest { CustomerProfileId = customerId, PaymentProfileId = created.PaymentProfileId, CardCode = "9876" }).Successful));
		Assert.Contains("<cardCode>xxx</cardCode>", validated);
		Assert.True(provider.DoDeletePaymentProfile(new DeletePaymentProfileRequest { CustomerProfileId = customerId, PaymentProfileId = created.PaymentProfileId }).Successful);
		// Reading a deleted payment profile returns E00040, the same code as an id that never
		// existed.
		Assert.Equal("E00040", provider.DoGetPaymentProfile(get).ResponseCode);
	}

	[Fact]
	public void DebugLogMasksCardNumbersAndCredentials()
	{
		// The debug log must hold the request with the card number masked except for its last four
		// digits, as well as the response, and must contain neither the transaction key nor the
		// login.
		string written = Host.Logged(() => Host.Provider(debug: true).Authorize(Host.Payment(5m, Host.Visa)));
		Assert.Contains("<cardNumber>xxxxxxxxxxxx1111</cardNumber>", written);
		Assert.Contains("createTransactionResponse", written);
		Assert.DoesNotContain("4111111111111111", written);
		Assert.DoesNotContain(Host.Key, written);
		Assert.DoesNotContain(Host.Login, written);
	}
}
