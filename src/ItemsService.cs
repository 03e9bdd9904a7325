/*
 * Serves an in-memory list of items as a data service: ItemsService runs over ItemsContext, whose
 * static Store holds the items. Reads go through Items, whose provider copies Store under its lock
 * and pre-filters the copy by the comparisons it is handed. Creates and updates come in through
 * the UpdatableHelper overrides, which write to Store under the same lock. A create whose Id is
 * already in Store fails with status 409.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Services;
using System.Data.Services.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using CDDataService.Data;

namespace CDDataService
{
    /// <summary>
    /// The data service that the program hosts: the entity set Items of ItemsContext, with JSONP.
    /// </summary>
    [JSONPSupportBehavior]
    public class ItemsService : DataService<ItemsContext>
    {
    }

    /// <summary>
    /// Id is the key, so a URI segment such as Items(2) selects the item whose Id is 2.
    /// </summary>
    [DataServiceKey("Id")]
    public class Item
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
    }

    /// <summary>
    /// In-memory items shared by all requests. Creates and updates come through UpdatableHelper.
    /// </summary>
    public class ItemsContext : UpdatableHelper
    {
        /// <summary>
        /// Static, so every ItemsContext shares this one list and its changes last for the whole
        /// process; all access here locks on the list itself.
        /// </summary>
        internal static readonly List<Item> Store = new List<Item>
        {
            new Item { Id = 1, Name = "Pen", Price = 1.5m },
            new Item { Id = 2, Name = "Book", Price = 12m },
            new Item { Id = 3, Name = "Lamp", Price = 30m },
        };

        public IQueryable<Item> Items
        {
            get { return new Query<Item>(new ItemQueryProvider()); }
        }

        protected override object CreateResource(string containerName, string fullTypeName,
            Dictionary<string, object> initValues)
        {
            Item item = new Item();
            this.SetValue(typeof(Item), item, initValues);
            lock (Store)
            {
                // The check and the add sit under one lock, so two creates with the same Id can't
                // both pass.
                if (Store.Any(i => i.Id == item.Id))
                {
                    throw new DataServiceException(409, "An item with Id " + item.Id + " exists.");
                }
                Store.Add(item);
            }
            return item;
        }

        protected override void SetValue(Type targetType, object targetResource,
            Dictionary<string, object> setPropertyValues)
        {
            lock (Store)
            {
                foreach (KeyValuePair<string, object> value in setPropertyValues)
                {
                    // Each key must name a public property of targetType, and each value must
                    // already have that property's type, because PropertyInfo.SetValue does no
                    // conversion.
                    targetType.GetProperty(value.Key).SetValue(targetResource, value.Value, null);
                }
            }
        }
    }

    /// <summary>
    /// Hands the query only the items that pass the comparisons found in it, read with
    /// ExpressionTreeHelpers; the whole query then runs again on what is handed.
    /// </summary>
    public class ItemQueryProvider : BinaryExpressionFinderQueryProvider<Item>
    {
        protected override IQueryable GetData(List<BinaryExpression> expressions)
        {
            IEnumerable<Item> items;
            lock (ItemsContext.Store)
            {
                // A snapshot of the references, so the filtering below runs outside the lock while
                // creates go on.
                items = ItemsContext.Store.ToList();
            }
            foreach (BinaryExpression be in expressions)
            {
                foreach (PropertyInfo property in typeof(Item).GetProperties())
                {
                    object value = null;
                    if (ExpressionTreeHelpers.GetRightValueFromBinaryExpression(be, typeof(Item), property.Name, ref value))
                    {
                        // property, be and value are new in each pass, so each lazy Where keeps
                        // its own values. If the helper yields 5 for Price > 5, Pen gives
                        // Compare(1.5, 5) = -1, and since GreaterThan needs a result above 0, Pen
                        // is dropped.
                        items = items.Where(i => Holds(Comparer.Default.Compare(property.GetValue(i, null), value), be.NodeType));
                    }
                    else if (ExpressionTreeHelpers.GetLeftValueFromBinaryExpression(be, typeof(Item), property.Name, ref value))
                    {
                        // Here the value is compared first, so for 5 < Price, Lamp gives
                        // Compare(5, 30) = -1, which LessThan accepts.
                        items = items.Where(i => Holds(Comparer.Default.Compare(value, property.GetValue(i, null)), be.NodeType));
                    }
                }
            }
            return items.ToList().AsQueryable();
        }

        private static bool Holds(int comparison, ExpressionType nodeType)
        {
            switch (nodeType)
            {
                case ExpressionType.Equal: return comparison == 0;
                case ExpressionType.GreaterThan: return comparison > 0;
                case ExpressionType.GreaterThanOrEqual: return comparison >= 0;
                case ExpressionType.LessThan: return comparison < 0;
                default: return comparison <= 0;
            }
        }
    }
}
