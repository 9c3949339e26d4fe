// Part of the nopCommerce stand-in: the in-memory store that the stand-in services work on, in place of
// nopCommerce's database. The host fills it from its data file.
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;

namespace Nop.Data
{
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }

    /// <summary>A shipping rate computation method of the host's data: base rate plus a rate per shipped item</summary>
    public class ShippingMethod
    {
        public string SystemName { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public decimal BaseRate { get; set; }
        public decimal RatePerItem { get; set; }
    }

    public class CustomerAddress
    {
        public int CustomerId { get; set; }
        public int AddressId { get; set; }
    }

    public class NopData
    {
        public List<Store> Stores { get; set; } = new();
        public List<Language> Languages { get; set; } = new();
        public List<Currency> Currencies { get; set; } = new();
        public List<Country> Countries { get; set; } = new();
        public List<StateProvince> StateProvinces { get; set; } = new();
        public List<Product> Products { get; set; } = new();
        public List<Customer> Customers { get; set; } = new();
        public List<Address> Addresses { get; set; } = new();
        public List<CustomerAddress> CustomerAddresses { get; set; } = new();
        public List<ShoppingCartItem> ShoppingCartItems { get; set; } = new();
        public List<Order> Orders { get; set; } = new();
        public List<OrderNote> OrderNotes { get; set; } = new();
        public List<GiftCard> GiftCards { get; set; } = new();
        public List<GenericAttribute> GenericAttributes { get; set; } = new();
        public List<LocaleStringResource> LocaleStringResources { get; set; } = new();
        public List<Setting> Settings { get; set; } = new();
        public List<ShippingMethod> ShippingMethods { get; set; } = new();
        public List<PickupPoint> PickupPoints { get; set; } = new();

        /// <summary>Runs a read or change of the data under one lock</summary>
        public T Locked<T>(Func<T> work)
        {
            lock (this)
                return work();
        }

        public void Locked(Action work)
        {
            lock (this)
                work();
        }

        public void Insert<T>(List<T> table, T entity) where T : BaseEntity
        {
            Locked(() =>
            {
                entity.Id = table.Count == 0 ? 1 : table.Max(e => e.Id) + 1;
                table.Add(entity);
            });
        }

        /// <summary>Puts the given object in place of the stored entity with its id</summary>
        public void Update<T>(List<T> table, T entity) where T : BaseEntity
        {
            Locked(() =>
            {
                var index = table.FindIndex(e => e.Id == entity.Id);
                if (index >= 0)
                    table[index] = entity;
            });
        }

        public T GetById<T>(List<T> table, int id) where T : BaseEntity
        {
            return Locked(() => table.FirstOrDefault(e => e.Id == id));
        }

        public List<T> Where<T>(List<T> table, Func<T, bool> predicate)
        {
            return Locked(() => table.Where(predicate).ToList());
        }
    }
}
