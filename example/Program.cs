// Does the store application's part for trying the provider by hand: reads the gateway's settings
// from gateway.settings beside the program, initializes AuthNetCIMProvider as the store does, runs
// the command named by the first argument with Key=Value inputs named after the host objects'
// properties and account data keys, and prints what the provider returns.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using CommerceBuilder.Common;
using CommerceBuilder.Orders;
using CommerceBuilder.Payments;
using CommerceBuilder.Payments.Providers.AuthorizeNetCIM;
using CommerceBuilder.Users;

static class Program
{
	/// <summary>
	/// Only arguments with these keys go into the URL-encoded account data string; any other key
	/// reaches the provider only where Fill finds a property of exactly that name.
	/// </summary>
	static readonly string[] AccountDataKeys = { "AccountName", "AccountNumber", "ExpirationMonth", "ExpirationYear", "SecurityCode", "RoutingNumber", "AccountType", "BankName", "AccountHolder", "CustomerType", "LicenseNumber", "LicenseState", "BirthDate" };
	/// <summary>
	/// Main fills this before calling Run, and Fill, AccountData, MakePayment and
	/// EarlierTransaction all read it. Keys are case-sensitive, and a key given twice makes
	/// ToDictionary throw, which Main reports as a failure.
	/// </summary>
	static Dictionary<string, string> Args;
	static AuthNetCIMProvider Provider;

	static int Main(string[] args)
	{
		try
		{
			// Lines without '=' are skipped, and each line splits at its first '=' only, so a
			// value may contain '='. Key and value are trimmed, so "a = b=c" gives key "a" and
			// value "b=c". A repeated key throws.
			Dictionary<string, string> settings = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gateway.settings"))
				.Where(line => line.Contains("=")).Select(line => line.Split(new[] { '=' }, 2)).ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim());
			// The first argument is the command, so it is skipped. Arguments are not trimmed, and
			// one with no '=' maps to an empty string, so "X" gives key "X" with value "".
			Args = args.Skip(1).Select(arg => arg.Split(new[] { '=' }, 2)).ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : string.Empty);
			AbleContext.Current.Store.Name = "Example Store";
			Provider = new AuthNetCIMProvider();
			Provider.Initialize(1, settings);
			// With no arguments the command is null, which falls to Run's default case and throws.
			object result = Run(args.FirstOrDefault());
			// A string result, such as the config form's markup, is written as it is; any other
			// result is listed property by property.
			if (result is string) Console.WriteLine(result);
			else Print(result, string.Empty);
			return 0;
		}
		catch (Exception ex)
		{
			// Every exception, from reading the settings to the provider call, ends up here as one
			// line: the type name and the message, with its line breaks flattened. Exit code 1
			// tells this apart from success.
			Console.WriteLine(ex.GetType().Name + ": " + ex.Message.Replace(Environment.NewLine, " "));
			return 1;
		}
	}

	static object Run(string command)
	{
		switch (command)
		{
			// GetLogoUrl needs a ClientScriptManager, so a bare Page supplies one.
			case "info": return new { Provider.Name, Provider.Version, Provider.Description, Provider.ConfigReference, Provider.SupportedTransactions, LogoUrl = Provider.GetLogoUrl(new Page().ClientScript) };
			case "config-form": return ConfigForm();
			case "authorize": return Provider.DoAuthorize(Fill(new AuthorizeTransactionRequest(MakePayment(), null)));
			// The same arguments fill both the payment and the subscription's payment profile, so
			// one key sets the matching property on each.
			case "authorize-next": return Provider.DoAuthorizeNext(Fill(new AuthorizeNextTransactionRequest { Payment = MakePayment(), Subscription = new Subscription { PaymentProfile = Fill(new GatewayPaymentProfile()) } }));
			case "capture": return Provider.DoCapture(Fill(new CaptureTransactionRequest { AuthorizeTransaction = EarlierTransaction() }));
			case "refund": return Provider.DoRefund(Fill(new RefundTransactionRequest { Payment = MakePayment(), CaptureTransaction = EarlierTransaction() }));
			case "void": return Provider.DoVoid(Fill(new VoidTransactionRequest { Payment = MakePayment(), AuthorizeTransaction = EarlierTransaction() }));
			// A payment profile is requested only when AccountNumber is given, but the instrument
			// is built from whatever account data is present either way.
			case "create-customer": return Provider.DoCreateCustomerProfile(Fill(new CreateCustomerProfileRequest { User = Fill(new User()), CreatePaymentProfile = Args.ContainsKey("AccountNumber"), PaymentInstrumentData = MakeInstrument() }));
			case "get-customer": return Provider.DoGetCustomerProfile(Fill(new GetCustomerProfileRequest()));
			case "list-customers": return Provider.DoGetCustomerProfileIds(new GetCustomerProfileIdsRequest());
			case "update-customer": return Provider.DoUpdateCustomerProfile(Fill(new UpdateCustomerProfileRequest { User = Fill(new User()) }));
			case "delete-customer": return Provider.DoDeleteCustomerProfile(Fill(new DeleteCustomerProfileRequest()));
			case "create-payment-profile": return Provider.DoCreatePaymentProfile(Fill(new CreatePaymentProfileRequest { PaymentInstrumentData = MakeInstrument() }));
			case "get-payment-profile": return Provider.DoGetPaymentProfile(Fill(new GetPaymentProfileRequest()));
			case "update-payment-profile": return Provider.DoUpdatePaymentProfile(Fill(new UpdatePaymentProfileRequest { PaymentInstrumentData = MakeInstrument() }));
			case "delete-payment-profile": return Provider.DoDeletePaymentProfile(Fill(new DeletePaymentProfileRequest()));
			case "validate-payment-profile": return Provider.DoValidatePaymentProfile(Fill(new ValidatePaymentProfileRequest()));
			default: throw new ArgumentException("Unknown command '" + command + "'; the commands are listed in README.md.");
		}
	}

	/// <summary>
	/// Sets each property of the target that an argument names.
	/// </summary>
	static T Fill<T>(T target)
	{
		// Each public property that has a setter and whose name equals an argument key is set. The
		// text goes through the type's TypeDescriptor converter in the invariant culture, so a
		// decimal property given "12.50" gets 12.50m on any machine. Text the converter cannot
		// read throws, and properties that no argument names keep their defaults.
		foreach (PropertyInfo property in target.GetType().GetProperties())
		{
			string value;
			if (property.CanWrite && Args.TryGetValue(property.Name, out value)) property.SetValue(target, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value));
		}
		return target;
	}

	static string AccountData()
	{
		// Each value is URL-encoded and the pairs are joined with '&', so "AccountNumber=4111
		// 1111" becomes "AccountNumber=4111+1111". When none of the keys is given, the result is
		// an empty string.
		return string.Join("&", Args.Where(arg => AccountDataKeys.Contains(arg.Key)).Select(arg => arg.Key + "=" + HttpUtility.UrlEncode(arg.Value)));
	}

	static Payment MakePayment()
	{
		Order order = Fill(new Order { Store = AbleContext.Current.Store, User = Fill(new User()) });
		order.Shipments.Add(Fill(new OrderShipment()));
		// Tax and Shipping become order items that default to 0. decimal.Parse here uses the
		// current culture, unlike Fill's invariant conversion.
		order.Items.Add(new OrderItem { OrderItemType = OrderItemType.Tax, Price = decimal.Parse(Args.ContainsKey("Tax") ? Args["Tax"] : "0") });
		order.Items.Add(new OrderItem { OrderItemType = OrderItemType.Shipping, Price = decimal.Parse(Args.ContainsKey("Shipping") ? Args["Shipping"] : "0") });
		Payment payment = Fill(new Payment { Order = order, PaymentMethod = Fill(new PaymentMethod()), AccountData = AccountData() });
		// Without CustomerProfileId the payment carries only the account data and no stored
		// profile.
		if (Args.ContainsKey("CustomerProfileId")) payment.PaymentProfile = Fill(new GatewayPaymentProfile());
		return payment;
	}

	static PaymentInstrumentData MakeInstrument()
	{
		return PaymentInstrumentData.CreateInstance(new AccountDataDictionary(AccountData()), Fill(new PaymentMethod()).PaymentInstrumentType, null);
	}

	static Transaction EarlierTransaction()
	{
		return new Transaction { ProviderTransactionId = Args.ContainsKey("TransactionId") ? Args["TransactionId"] : null };
	}

	static string ConfigForm()
	{
		Control holder = new Control();
		// The holder sits inside a parent control with ID Gateway before BuildConfigForm adds to
		// it. The text is read from the holder's first child, so the cast throws if that child is
		// not a LiteralControl.
		new Control { ID = "Gateway" }.Controls.Add(holder);
		Provider.BuildConfigForm(holder);
		return ((LiteralControl)holder.Controls[0]).Text;
	}

	static void Print(object value, string prefix)
	{
		// Only Transaction and PaymentInstrumentData values are opened up, and their properties
		// are printed under the property's name plus a dot. String sequences are joined with ", ",
		// and everything else prints through its ToString, with a null printing as nothing.
		foreach (PropertyInfo property in value.GetType().GetProperties())
		{
			object item = property.GetValue(value);
			if (item is Transaction || item is PaymentInstrumentData) Print(item, prefix + property.Name + ".");
			else Console.WriteLine(prefix + property.Name + ": " + (item is IEnumerable<string> ? string.Join(", ", (IEnumerable<string>)item) : item));
		}
	}
}
