/*
 * Tests ItemsContext against the shared static Store: creating and updating through IUpdatable,
 * the errors UpdatableHelper must raise for bad calls, and LINQ filters over Items. A recording
 * provider shows which comparisons reach GetData: those joined by and, and none under an or. The
 * results stay right either way, because the full query runs again on the returned items.
 */
using System.Collections.Generic;
using System.Data.Services;
using System.Linq;
using System.Linq.Expressions;
using CDDataService.Data;
using Xunit;

namespace CDDataService.Tests
{
    public class DataTests
    {
        [Fact]
        public void CreatesAndUpdatesAnItemThroughIUpdatable()
        {
            IUpdatable context = new ItemsContext();
            object pending = context.CreateResource("Items", typeof(Item).FullName);
            context.SetValue(pending, "Id", 40);
            context.SetValue(pending, "Name", "Cup");
            context.SaveChanges();
            Assert.Equal("Cup", ((Item)context.ResolveResource(pending)).Name);

            // The query uses a fresh context, which works only because every context reads the
            // static Store, where Id 40 was just saved.
            object item = context.GetResource(new ItemsContext().Items.Where(i => i.Id == 40), typeof(Item).FullName);
            context.SetValue(item, "Price", 4m);
            context.SaveChanges();
            Assert.Equal(4m, new ItemsContext().Items.Single(i => i.Id == 40).Price);
        }

        [Fact]
        public void UpdatableHelperRejectsUnresolvedAndMistypedResourcesAndDropsAFailedBatch()
        {
            IUpdatable context = new ItemsContext();
            object pending = context.CreateResource("Items", typeof(Item).FullName);
            // Id 1 is already in Store, so this pending create must fail when it is saved.
            context.SetValue(pending, "Id", 1);
            Assert.Throws<DataServiceException>(() => context.ResolveResource(pending));
            Assert.Throws<DataServiceException>(() => context.GetResource(new ItemsContext().Items.Where(i => i.Id == 1), "Other"));
            Assert.Equal(404, Assert.Throws<DataServiceException>(() => context.GetResource(new ItemsContext().Items.Where(i => i.Id == 99), typeof(Item).FullName)).StatusCode);

            // The duplicate Id makes the batch fail with 409, the status that
            // ItemsContext.CreateResource throws. The next SaveChanges must then succeed, which
            // shows the failed batch was dropped.
            Assert.Equal(409, Assert.Throws<DataServiceException>(() => context.SaveChanges()).StatusCode);
            context.SaveChanges();
        }

        [Fact]
        public void FiltersItemsWithAndAndOr()
        {
            IQueryable<Item> items = new ItemsContext().Items;
            // Price > 5 keeps Book (12) and Lamp (30), and Name == "Book" then leaves only Book.
            Assert.Equal(new[] { "Book" }, items.Where(i => i.Price > 5 && i.Name == "Book").Select(i => i.Name).ToArray());
            Assert.Equal(new[] { "Pen", "Lamp" }, items.Where(i => i.Price > 20 || i.Name == "Pen").Select(i => i.Name).ToArray());
        }

        [Fact]
        public void HandsOnTheComparisonsOfAConjunctionAndNoneUnderAnOr()
        {
            RecordingProvider provider = new RecordingProvider();
            IQueryable<Item> items = new Query<Item>(provider);

            Assert.Single(items.Where(i => i.Price > 5 && i.Name == "Book").ToList());
            Assert.Equal(new[] { ExpressionType.GreaterThan, ExpressionType.Equal }, provider.Handed.Select(e => e.NodeType).ToArray());

            // Under an or, nothing is handed, so all three items come back and the re-run counts
            // Lamp (30 > 20) and Pen.
            Assert.Equal(2, items.Count(i => i.Price > 20 || i.Name == "Pen"));
            Assert.Empty(provider.Handed);
        }

        private class RecordingProvider : BinaryExpressionFinderQueryProvider<Item>
        {
            /// <summary>
            /// Each GetData call replaces this list, so it holds only the latest query's
            /// comparisons.
            /// </summary>
            public List<BinaryExpression> Handed;

            protected override IQueryable GetData(List<BinaryExpression> expressions)
            {
                this.Handed = expressions;
                return new[]
                {
                    new Item { Id = 1, Name = "Pen", Price = 1.5m },
                    new Item { Id = 2, Name = "Book", Price = 12m },
                    new Item { Id = 3, Name = "Lamp", Price = 30m },
                }.AsQueryable();
            }
        }
    }
}
