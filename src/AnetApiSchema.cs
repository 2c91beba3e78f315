/*
 * Maps the Authorize.Net XML API's requests and responses onto plain classes that XmlSerializer
 * writes and reads. ANetApiRequest.Serialize turns a request into text, with the root named after
 * the concrete request class. A response is read by its own class's Deserialize, or by
 * ANetApiResponse.Deserialize for a bare ErrorResponse; both go through AnetApiXml.Deserialize and
 * its serializer cache. Fields set to new objects in their declarations are always written and
 * null ones are left out. Each bool field ending in Specified decides whether its partner value is
 * written.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace CommerceBuilder.Payments.Providers.AnetApiSchema
{
	// XmlSerializer classes for the Authorize.Net XML API: the members the provider uses, in the
	// schema's element order. Every element is in the namespace AnetApiXml.Namespace.

	public static class AnetApiXml
	{
		/// <summary>
		/// Used as the default namespace for every root and element, both when writing and when
		/// reading.
		/// </summary>
		public const string Namespace = "AnetApi/xml/v1/schema/AnetApiSchema.xsd";

		/// <summary>
		/// The cache is keyed by root name alone, so a rootName reuses the serializer built for the
		/// first T that asked for it. In this file each name belongs to one type: ErrorResponse, or
		/// a response class's own name.
		/// </summary>
		static readonly ConcurrentDictionary<string, XmlSerializer> Serializers = new ConcurrentDictionary<string, XmlSerializer>();

		/// <summary>
		/// Reads an object of type T from the XML; throws InvalidOperationException when the root element is not rootName.
		/// </summary>
		public static T Deserialize<T>(string xml, string rootName)
		{
			// XmlSerializer constructors that take an XmlRootAttribute build a new generated
			// assembly each time they are called, which is why the cache exists. The root override
			// lets an ErrorResponse document be read into ANetApiResponse.
			XmlSerializer serializer = Serializers.GetOrAdd(rootName, name => new XmlSerializer(typeof(T), null, null, new XmlRootAttribute(name) { Namespace = Namespace }, Namespace));
			using (StringReader reader = new StringReader(xml))
			{
				return (T)serializer.Deserialize(reader);
			}
		}
	}

	public abstract class ANetApiRequest
	{
		/// <summary>
		/// XmlSerializer writes base-class members before derived ones, so this element always
		/// comes first inside every request.
		/// </summary>
		public merchantAuthenticationType merchantAuthentication;

		/// <summary>
		/// Writes the request as XML text in the given encoding, without a byte-order mark.
		/// </summary>
		public string Serialize(Encoding encoding)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				// The serializer overload taking only a type and a namespace is cached by the
				// framework, so no local cache is needed here. The writer emits an XML declaration
				// that names the encoding.
				using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = encoding }))
				{
					new XmlSerializer(GetType(), AnetApiXml.Namespace).Serialize(writer, this);
				}
				// Encoding.UTF8 writes a byte-order mark, which decodes to U+FEFF at the start of
				// the string; trimming it leaves the text starting at the XML declaration.
				return encoding.GetString(stream.ToArray()).TrimStart('\uFEFF');
			}
		}
	}

	/// <summary>
	/// Not abstract, so a bare ErrorResponse can be read into it directly.
	/// </summary>
	public class ANetApiResponse
	{
		public messagesType messages;

		/// <summary>
		/// Reads a bare error response, whose root element is ErrorResponse.
		/// </summary>
		public static ANetApiResponse Deserialize(string xml)
		{
			return AnetApiXml.Deserialize<ANetApiResponse>(xml, "ErrorResponse");
		}
	}

	/// <summary>
	/// A response whose root element is the name of its type T.
	/// </summary>
	public abstract class ANetApiResponse<T> : ANetApiResponse where T : ANetApiResponse<T>
	{
		/// <summary>
		/// Hides the base method, and the root name is the class name, e.g.
		/// createTransactionResponse. A document whose root is ErrorResponse makes this call throw
		/// InvalidOperationException.
		/// </summary>
		public static new T Deserialize(string xml)
		{
			return AnetApiXml.Deserialize<T>(xml, typeof(T).Name);
		}
	}

	/// <summary>
	/// Enum member names are the element text, so only "Ok" and "Error" can be read; any other text
	/// throws.
	/// </summary>
	public enum messagesTypeResultCode { Ok, Error }

	public class messagesType
	{
		public messagesTypeResultCode resultCode;
		/// <summary>
		/// Each message is a repeated message element directly inside messages, with no wrapper
		/// element.
		/// </summary>
		[XmlElement("message")]
		public List<messagesTypeMessage> message = new List<messagesTypeMessage>();
	}

	public class messagesTypeMessage
	{
		public string code;
		public string text;
	}

	public enum ItemChoiceType { transactionKey }

	public class merchantAuthenticationType
	{
		public string name;
		/// <summary>
		/// The element name written for Item comes from ItemElementName. Its enum has one member,
		/// so the default value already selects transactionKey.
		/// </summary>
		[XmlElement("transactionKey", typeof(string))]
		[XmlChoiceIdentifier("ItemElementName")]
		public string Item;
		[XmlIgnore]
		public ItemChoiceType ItemElementName;
	}

	/// <summary>
	/// In these enums the member names are written as the element text.
	/// </summary>
	public enum customerTypeEnum { individual, business }

	public enum bankAccountTypeEnum { checking, savings, businessChecking }

	public enum echeckTypeEnum { WEB }

	public enum validationModeEnum { none, liveMode }

	public class settingType
	{
		public string settingName;
		public string settingValue;
	}

	public class orderType
	{
		public string invoiceNumber;
		public string description;
	}

	public class orderExType : orderType
	{
	}

	public class nameAndAddressType
	{
		public string firstName;
		public string lastName;
		public string company;
		public string address;
		public string city;
		public string state;
		public string zip;
		public string country;
	}

	public class customerAddressType : nameAndAddressType
	{
		public string phoneNumber;
		public string faxNumber;
	}

	public class driversLicenseType
	{
		public string number;
		public string state;
		public string dateOfBirth;
	}

	public class customerDataType
	{
		public customerTypeEnum type;
		/// <summary>
		/// Following the XmlSerializer Specified convention, type is written only when
		/// typeSpecified is true.
		/// </summary>
		[XmlIgnore]
		public bool typeSpecified;
		public string id;
		public string email;
		/// <summary>
		/// Because it starts non-null, an empty driversLicense element is always written unless the
		/// field is set to null.
		/// </summary>
		public driversLicenseType driversLicense = new driversLicenseType();
	}

	public class extendedAmountType
	{
		/// <summary>
		/// A value type with no Specified partner, so amount is always written, 0 included.
		/// </summary>
		public decimal amount;
		public string name;
		public string description;
	}

	public class creditCardType
	{
		public string cardNumber;
		public string expirationDate;
		public string cardCode;
	}

	public class bankAccountType
	{
		public bankAccountTypeEnum accountType;
		public string routingNumber;
		public string accountNumber;
		public string nameOnAccount;
		/// <summary>
		/// The enum's single member is the default, so every bank account is written with
		/// echeckType WEB.
		/// </summary>
		public echeckTypeEnum echeckType;
		public string bankName;
	}

	public class paymentType
	{
		/// <summary>
		/// The element name follows Item's runtime type: a creditCardType writes creditCard and a
		/// bankAccountType writes bankAccount. A null Item writes neither.
		/// </summary>
		[XmlElement("creditCard", typeof(creditCardType))]
		[XmlElement("bankAccount", typeof(bankAccountType))]
		public object Item;
	}

	public class creditCardMaskedType
	{
		public string cardNumber;
		public string expirationDate;
		public string cardType;
	}

	public class paymentMaskedType
	{
		[XmlElement("creditCard", typeof(creditCardMaskedType))]
		public object Item;
	}

	public class transactionRequestType
	{
		public string transactionType;
		public decimal amount;
		/// <summary>
		/// While this is false, amount is omitted, e.g. when a request should use the earlier
		/// transaction's amount.
		/// </summary>
		[XmlIgnore]
		public bool amountSpecified;
		public paymentType payment = new paymentType();
		public string refTransId;
		public orderType order = new orderType();
		public extendedAmountType tax = new extendedAmountType();
		public extendedAmountType shipping = new extendedAmountType();
		public customerDataType customer = new customerDataType();
		public customerAddressType billTo = new customerAddressType();
		/// <summary>
		/// The only address member here left null, so shipTo is written only when it is assigned.
		/// </summary>
		public nameAndAddressType shipTo;
		public string customerIP;
		/// <summary>
		/// Written as a transactionSettings wrapper holding one setting element per entry.
		/// </summary>
		[XmlArrayItem("setting")]
		public List<settingType> transactionSettings = new List<settingType>();
	}

	public class transactionResponse
	{
		public string responseCode;
		public string authCode;
		public string avsResultCode;
		public string cvvResultCode;
		public string transId;
		[XmlArrayItem("message")]
		public List<transactionResponseMessage> messages = new List<transactionResponseMessage>();
	}

	public class transactionResponseMessage
	{
		public string code;
		public string description;
	}

	public class customerProfileBaseType
	{
		public string merchantCustomerId;
		public string description;
		public string email;
	}

	public class customerProfileType : customerProfileBaseType
	{
		/// <summary>
		/// With XmlElement on a list, each profile becomes its own paymentProfiles element with no
		/// wrapper, so two profiles give two paymentProfiles siblings.
		/// </summary>
		[XmlElement("paymentProfiles")]
		public List<customerPaymentProfileType> paymentProfiles = new List<customerPaymentProfileType>();
	}

	public class customerProfileExType : customerProfileBaseType
	{
		public string customerProfileId;
	}

	public class customerPaymentProfileBaseType
	{
		public customerTypeEnum customerType;
		[XmlIgnore]
		public bool customerTypeSpecified;
		public customerAddressType billTo;
	}

	public class customerPaymentProfileType : customerPaymentProfileBaseType
	{
		public paymentType payment;
	}

	public class customerPaymentProfileExType : customerPaymentProfileType
	{
		/// <summary>
		/// Declared in the derived class, so it is written after the inherited customerType, billTo
		/// and payment.
		/// </summary>
		public string customerPaymentProfileId;
	}

	public class customerPaymentProfileMaskedType : customerPaymentProfileBaseType
	{
		public string customerPaymentProfileId;
		/// <summary>
		/// Reading only accepts a creditCard child here; a payment element holding anything else is
		/// ignored or fails to map.
		/// </summary>
		public paymentMaskedType payment;
	}

	public class profileTransOrderType
	{
		public decimal amount;
		public string customerProfileId;
		public string customerPaymentProfileId;
		public orderExType order = new orderExType();
	}

	public class profileTransAuthCaptureType : profileTransOrderType
	{
	}

	public class profileTransAuthOnlyType : profileTransOrderType
	{
	}

	public class profileTransactionType
	{
		/// <summary>
		/// As in paymentType, the runtime type picks the element: profileTransAuthCapture or
		/// profileTransAuthOnly.
		/// </summary>
		[XmlElement("profileTransAuthCapture", typeof(profileTransAuthCaptureType))]
		[XmlElement("profileTransAuthOnly", typeof(profileTransAuthOnlyType))]
		public object Item;
	}

	public class createTransactionRequest : ANetApiRequest
	{
		public transactionRequestType transactionRequest = new transactionRequestType();
	}

	public class createTransactionResponse : ANetApiResponse<createTransactionResponse>
	{
		public transactionResponse transactionResponse;
	}

	public class createCustomerProfileTransactionRequest : ANetApiRequest
	{
		public profileTransactionType transaction = new profileTransactionType();
		public string extraOptions;
	}

	public class createCustomerProfileTransactionResponse : ANetApiResponse<createCustomerProfileTransactionResponse>
	{
		/// <summary>
		/// Kept as the raw comma-separated string; splitting it is left to the caller.
		/// </summary>
		public string directResponse;
	}

	public class getCustomerProfileRequest : ANetApiRequest
	{
		public string customerProfileId;
	}

	public class getCustomerProfileResponse : ANetApiResponse<getCustomerProfileResponse>
	{
		public customerProfileExType profile;
	}

	public class getCustomerProfileIdsRequest : ANetApiRequest
	{
	}

	public class getCustomerProfileIdsResponse : ANetApiResponse<getCustomerProfileIdsResponse>
	{
		/// <summary>
		/// Read from an ids wrapper that holds numericString children.
		/// </summary>
		[XmlArrayItem("numericString")]
		public List<string> ids = new List<string>();
	}

	public class createCustomerProfileRequest : ANetApiRequest
	{
		public customerProfileType profile = new customerProfileType();
		public validationModeEnum validationMode;
		/// <summary>
		/// Unless this is set, validationMode is omitted and the request carries no validation
		/// mode.
		/// </summary>
		[XmlIgnore]
		public bool validationModeSpecified;
	}

	public class createCustomerProfileResponse : ANetApiResponse<createCustomerProfileResponse>
	{
		public string customerProfileId;
		[XmlArrayItem("numericString")]
		public List<string> customerPaymentProfileIdList = new List<string>();
	}

	public class updateCustomerProfileRequest : ANetApiRequest
	{
		public customerProfileExType profile;
	}

	public class updateCustomerProfileResponse : ANetApiResponse<updateCustomerProfileResponse>
	{
	}

	public class deleteCustomerProfileRequest : ANetApiRequest
	{
		public string customerProfileId;
	}

	public class deleteCustomerProfileResponse : ANetApiResponse<deleteCustomerProfileResponse>
	{
	}

	public class getCustomerPaymentProfileRequest : ANetApiRequest
	{
		public string customerProfileId;
		public string customerPaymentProfileId;
	}

	public class getCustomerPaymentProfileResponse : ANetApiResponse<getCustomerPaymentProfileResponse>
	{
		public customerPaymentProfileMaskedType paymentProfile;
	}

	public class createCustomerPaymentProfileRequest : ANetApiRequest
	{
		public string customerProfileId;
		public customerPaymentProfileType paymentProfile = new customerPaymentProfileType();
		/// <summary>
		/// No Specified partner, so validationMode is always written, as none when it is left at
		/// its default.
		/// </summary>
		public validationModeEnum validationMode;
	}

	public class createCustomerPaymentProfileResponse : ANetApiResponse<createCustomerPaymentProfileResponse>
	{
		public string customerPaymentProfileId;
	}

	public class updateCustomerPaymentProfileRequest : ANetApiRequest
	{
		public string customerProfileId;
		public customerPaymentProfileExType paymentProfile;
	}

	public class updateCustomerPaymentProfileResponse : ANetApiResponse<updateCustomerPaymentProfileResponse>
	{
	}

	public class deleteCustomerPaymentProfileRequest : ANetApiRequest
	{
		public string customerProfileId;
		public string customerPaymentProfileId;
	}

	public class deleteCustomerPaymentProfileResponse : ANetApiResponse<deleteCustomerPaymentProfileResponse>
	{
	}

	public class validateCustomerPaymentProfileRequest : ANetApiRequest
	{
		public string customerProfileId;
		public string customerPaymentProfileId;
		public string cardCode;
	}

	public class validateCustomerPaymentProfileResponse : ANetApiResponse<validateCustomerPaymentProfileResponse>
	{
	}
}
