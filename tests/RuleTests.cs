/*
 * Covers failure paths and edge rules: answers from the gateway such as E00007, E00027 and E00040
 * become Failed transactions or unsuccessful responses that carry the code and message; missing
 * required ids throw ArgumentNullException; unsupported instruments come back with code "E" even
 * when the gateway URL is unreachable. It also pins down the AVS and CVV codes reported when data
 * is missing, and shows that a test-mode provider (GatewayMode "1") returns "0" as the transaction
 * id.
 */
using System;
using CommerceBuilder.Payments;
using CommerceBuilder.Payments.Providers.AuthorizeNetCIM;
using Xunit;

/// <summary>
/// The rules and error paths that the jobs rest on, with the gateway stand-in's real answers.
/// </summary>
public class RuleTests
{
	readonly AuthNetCIMProvider provider = Host.Provider();

	[Fact]
	public void WrongTransactionKeyIsReportedFromTheErrorResponse()
	{
		AuthNetCIMProvider wrongKey = Host.Provider(transactionKey: "not-the-key");
		Transaction authorization = wrongKey.Authorize(Host.Payment(10m, Host.Visa));
		Assert.Equal(TransactionStatus.Failed, authorization.TransactionStatus);
		// A wrong key comes back as E00007 with the gateway's message, and the transaction still
		// records the requested amount.
		Assert.Equal("E00007", authorization.ResponseCode);
		Assert.Equal("User authentication failed due to invalid authentication values.", authorization.ResponseMessage);
		Assert.Equal(10m, authorization.Amount);
		// The same authentication error is returned for a capture of an id the gateway never
		// issued.
		Assert.Equal("E00007", wrongKey.Capture(new Transaction { ProviderTransactionId = "1" }, 1m).ResponseCode);
		// Profile calls report the error through Successful and ResponseCode rather than a
		// Transaction.
		GetCustomerProfileIdsResponse ids = wrongKey.DoGetCustomerProfileIds(new GetCustomerProfileIdsRequest());
		Assert.False(ids.Successful);
		Assert.Equal("E00007", ids.ResponseCode);
	}

	[Fact]
	public void UnknownAndDuplicateProfilesAreRefused()
	{
		CreateCustomerProfileResponse customer = provider.NewCustomer(Host.Card());
		GetCustomerProfileResponse unknownCustomer = provider.DoGetCustomerProfile(new GetCustomerProfileRequest { CustomerProfileId = "999999" });
		Assert.False(unknownCustomer.Successful);
		Assert.Equal("E00040", unknownCustomer.ResponseCode);
		Assert.Equal("E00040", provider.DoGetPaymentProfile(new GetPaymentProfileRequest { CustomerProfileId = customer.CustomerProfileId, PaymentProfileId = "999999" }).ResponseCode);
		Assert.Equal("E00040", provider.DoDeleteCustomerProfile(new DeleteCustomerProfileRequest { CustomerProfileId = "999999" }).ResponseCode);
		// The customer is real but the payment profile id is not, so the profile charge fails with
		// E00040.
		customer.PaymentProfileId = "999999";
		Transaction charge = provider.Authorize(Host.ProfilePayment(5m, customer));
		Assert.Equal(TransactionStatus.Failed, charge.TransactionStatus);
		Assert.Equal("E00040", charge.ResponseCode);
		// Changing the last digit of the valid test number makes creating a validated profile fail
		// with E00027.
		CreatePaymentProfileResponse invalid = provider.DoCreatePaymentProfile(new CreatePaymentProfileRequest { CustomerProfileId = customer.CustomerProfileId, PaymentInstrumentData = Host.Card("4111111111111112"), ValidateProfile = true });
		Assert.Equal("E00027", invalid.ResponseCode);
		Assert.Equal("The credit card number is invalid.", invalid.ResponseMessage);
		// Validation uses a payment profile made for a different customer and a two-digit card
		// code, and is expected to fail.
		Assert.False(provider.DoValidatePaymentProfile(new ValidatePaymentProfileRequest { CustomerProfileId = customer.CustomerProfileId, PaymentProfileId = provider.NewCustomer(Host.Card()).PaymentProfileId, CardCode = "12" }).Successful);
	}

	[Fact]
	public void DeclinedAndInvalidCardsFail()
	{
		// Postal code 46282 makes the gateway decline; the failed transaction keeps the type
		// Authorize.
		Transaction declined = provider.Authorize(Host.Payment(10m, Host.Visa, zip: "46282"));
		Assert.Equal(TransactionStatus.Failed, declined.TransactionStatus);
		Assert.Equal("E00027", declined.ResponseCode);
		Assert.Equal(TransactionType.Authorize, declined.TransactionType);
		// The replacement changes only the card number's last digit, as it is the only value
		// ending in "1111&"; a failed sale keeps the type AuthorizeCapture.
		Transaction invalid = provider.Authorize(Host.Payment(10m, Host.Visa.Replace("1111&", "1112&")), capture: true);
		Assert.Equal(TransactionStatus.Failed, invalid.TransactionStatus);
		Assert.Equal(TransactionType.AuthorizeCapture, invalid.TransactionType);
	}

	[Fact]
	public void CaptureBeyondTheAuthorizedAmountFails()
	{
		Transaction authorization = provider.Authorize(Host.Payment(10m, Host.Visa));
		Transaction capture = provider.Capture(authorization, 10.01m);
		Assert.Equal(TransactionStatus.Failed, capture.TransactionStatus);
		Assert.Equal(TransactionType.Capture, capture.TransactionType);
		// The refused 10.01 capture leaves the authorization usable, so capturing exactly the
		// authorized 10 succeeds.
		Assert.Equal(TransactionStatus.Successful, provider.Capture(authorization, 10m).TransactionStatus);
	}

	[Fact]
	public void UnsupportedInstrumentsFailBeforeAnythingIsSent()
	{
		// Port 1 on loopback has no gateway listening, so these "E" results cannot be gateway
		// answers.
		AuthNetCIMProvider unreachable = Host.Provider(url: "http://127.0.0.1:1/xml/v1/request.api");
		Transaction jcb = unreachable.Authorize(Host.Payment(10m, Host.Visa, PaymentInstrumentType.JCB));
		Assert.Equal(TransactionStatus.Failed, jcb.TransactionStatus);
		Assert.Equal("E", jcb.ResponseCode);
		Assert.Contains("JCB", jcb.ResponseMessage);
		// An e-check with AccountType MONEYMARKET is refused in the same way as a JCB card.
		Assert.Equal("E", unreachable.Authorize(Host.Payment(10m, Host.Check + "&AccountType=MONEYMARKET", PaymentInstrumentType.ElectronicCheck)).ResponseCode);
		PaymentInstrumentData unsupported = Host.Card(type: PaymentInstrumentType.JCB);
		Assert.Equal("E", unreachable.NewCustomer(unsupported).ResponseCode);
		Assert.Equal("E", unreachable.DoCreatePaymentProfile(new CreatePaymentProfileRequest { CustomerProfileId = "1", PaymentInstrumentData = unsupported }).ResponseCode);
		Assert.Equal("E", unreachable.DoUpdatePaymentProfile(new UpdatePaymentProfileRequest { CustomerProfileId = "1", PaymentProfileId = "2", PaymentInstrumentData = unsupported }).ResponseCode);
	}

	[Fact]
	public void AvsPAndBAreReportedAsUAndAnEmptyCvvAsX()
	{
		// A payment without a billing address is expected to report AVS "U", and one without a
		// security code reports CVV "X".
		Transaction card = provider.Authorize(Host.Payment(10m, Host.Visa, address: null));
		Assert.Equal("U", card.AVSResultCode);
		Assert.Equal("X", card.CVVResultCode);
		Assert.Equal("U", provider.Authorize(Host.Payment(10m, Host.Check, PaymentInstrumentType.ElectronicCheck)).AVSResultCode);
	}

	[Fact]
	public void RefundOfAnECheckThrows()
	{
		Transaction sale = provider.Authorize(Host.Payment(10m, Host.Check, PaymentInstrumentType.ElectronicCheck));
		// Refunding an e-check throws instead of returning a failed transaction.
		Assert.Throws<ArgumentException>(() => provider.DoRefund(new RefundTransactionRequest { Payment = Host.Payment(10m, Host.Check, PaymentInstrumentType.ElectronicCheck), CaptureTransaction = sale, Amount = 10m }));
	}

	[Fact]
	public void MissingRequiredIdsThrow()
	{
		// Each request below leaves out one required id or object, and each call must throw
		// ArgumentNullException.
		Transaction earlier = new Transaction { ProviderTransactionId = "1" };
		Assert.Throws<ArgumentNullException>(() => provider.DoRefund(new RefundTransactionRequest { CaptureTransaction = earlier, Amount = 1m }));
		Assert.Throws<ArgumentNullException>(() => provider.DoVoid(new VoidTransactionRequest { AuthorizeTransaction = earlier, Amount = 1m }));
		Assert.Throws<ArgumentNullException>(() => provider.DoCapture(new CaptureTransactionRequest { Amount = 1m }));
		Assert.Throws<ArgumentNullException>(() => provider.DoAuthorize(new AuthorizeTransactionRequest(new Payment(), null)));
		Assert.Throws<ArgumentNullException>(() => provider.DoCreateCustomerProfile(new CreateCustomerProfileRequest()));
		Assert.Throws<ArgumentNullException>(() => provider.DoGetCustomerProfile(new GetCustomerProfileRequest()));
		Assert.Throws<ArgumentNullException>(() => provider.DoUpdateCustomerProfile(new UpdateCustomerProfileRequest { CustomerProfileId = "1" }));
		Assert.Throws<ArgumentNullException>(() => provider.DoDeleteCustomerProfile(new DeleteCustomerProfileRequest()));
		Assert.Throws<ArgumentNullException>(() => provider.DoGetPaymentProfile(new GetPaymentProfileRequest { CustomerProfileId = "1" }));
		Assert.Throws<ArgumentNullException>(() => provider.DoCreatePaymentProfile(new CreatePaymentProfileRequest { CustomerProfileId = "1" }));
		Assert.Throws<ArgumentNullException>(() => provider.DoUpdatePaymentProfile(new UpdatePaymentProfileRequest { CustomerProfileId = "1" }));
		Assert.Throws<ArgumentNullException>(() => provider.DoDeletePaymentProfile(new DeletePaymentProfileRequest { PaymentProfileId = "1" }));
		Assert.Throws<ArgumentNullException>(() => provider.DoValidatePaymentProfile(new ValidatePaymentProfileRequest { CustomerProfileId = "1" }));
	}

	[Fact]
	public void TestModeTransactionsAreNotKept()
	{
		AuthNetCIMProvider testMode = Host.Provider("1");
		Transaction authorization = testMode.Authorize(Host.Payment(10m, Host.Visa));
		Assert.Equal(TransactionStatus.Successful, authorization.TransactionStatus);
		// In test mode the authorization succeeds but its provider transaction id is "0", which a
		// live provider cannot capture.
		Assert.Equal("0", authorization.ProviderTransactionId);
		Assert.Equal(TransactionStatus.Failed, provider.Capture(authorization, 10m).TransactionStatus);
		// A saved-profile charge in test mode also returns "0".
		Assert.Equal("0", testMode.Authorize(Host.ProfilePayment(10m, provider.NewCustomer(Host.Card()))).ProviderTransactionId);
		Transaction live = provider.Authorize(Host.Payment(10m, Host.Visa));
		// A test-mode provider can still capture, void and refund a live transaction by its id.
		Assert.Equal(TransactionStatus.Successful, testMode.Capture(live, 10m).TransactionStatus);
		Assert.Equal(TransactionStatus.Successful, testMode.DoVoid(new VoidTransactionRequest { Payment = Host.Payment(10m, Host.Visa), AuthorizeTransaction = live, Amount = 10m }).TransactionStatus);
		// The live capture still succeeds after the test-mode void, so that void did not void the
		// transaction at the gateway.
		Assert.Equal(TransactionStatus.Successful, provider.Capture(live, 10m).TransactionStatus);
		RefundTransactionRequest refund = new RefundTransactionRequest { Payment = Host.Payment(10m, Host.Visa), CaptureTransaction = live, Amount = 10m };
		Assert.Equal(TransactionStatus.Successful, testMode.DoRefund(refund).TransactionStatus);
		// Both full refunds of 10 succeed, so the test-mode refund was not counted against the
		// capture.
		Assert.Equal(TransactionStatus.Successful, provider.DoRefund(refund).TransactionStatus);
	}

	[Fact]
	public void SendsTheBankAccountTypeGiven()
	{
		Transaction sale = null;
		string written = Host.Logged(() => sale = Host.Provider(debug: true).Authorize(Host.Payment(10m, Host.Check + "&AccountType=Savings", PaymentInstrumentType.ElectronicCheck)));
		Assert.Equal(TransactionStatus.Successful, sale.TransactionStatus);
		// The account type "Savings" from the account data is sent in lower case.
		Assert.Contains("<accountType>savings</accountType>", written);
	}
}
