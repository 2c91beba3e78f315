// Stand-in for the store application's CommerceBuilder library (CommerceBuilder.Orders):
// only the members that the payment provider calls.
using System.Collections.Generic;
using System.Linq;
using CommerceBuilder.Common;
using CommerceBuilder.Payments;
using CommerceBuilder.Users;

namespace CommerceBuilder.Orders
{
	public enum OrderItemType { Product, Tax, Shipping, Handling, Discount }

	public class Order
	{
		public User User { get; set; }
		public int UserId { get; set; }
		public int OrderNumber { get; set; }
		public Store Store { get; set; }
		public string BillToFirstName { get; set; }
		public string BillToLastName { get; set; }
		public string BillToCompany { get; set; }
		public string BillToAddress1 { get; set; }
		public string BillToCity { get; set; }
		public string BillToProvince { get; set; }
		public string BillToPostalCode { get; set; }
		public string BillToCountryCode { get; set; }
		public string BillToPhone { get; set; }
		public string BillToFax { get; set; }
		public string BillToEmail { get; set; }
		public List<OrderShipment> Shipments { get; } = new List<OrderShipment>();
		public OrderItemCollection Items { get; } = new OrderItemCollection();
	}

	public class OrderShipment
	{
		public string ShipToFirstName { get; set; }
		public string ShipToLastName { get; set; }
		public string ShipToCompany { get; set; }
		public string ShipToAddress1 { get; set; }
		public string ShipToCity { get; set; }
		public string ShipToProvince { get; set; }
		public string ShipToPostalCode { get; set; }
		public string ShipToCountryCode { get; set; }
	}

	public class OrderItem
	{
		public OrderItemType OrderItemType { get; set; }
		public decimal Price { get; set; }
	}

	public class OrderItemCollection : List<OrderItem>
	{
		/// <summary>
		/// Sums the prices of the items of the given types.
		/// </summary>
		public static decimal TotalPrice(IEnumerable<OrderItem> items, params OrderItemType[] itemTypes)
		{
			return items.Where(item => itemTypes.Contains(item.OrderItemType)).Sum(item => item.Price);
		}
	}

	public class Subscription
	{
		public GatewayPaymentProfile PaymentProfile { get; set; }
	}
}
