/*
 * Sends predicates over a small array of people through Converter's text form and back. Each test
 * checks that the rebuilt predicate selects the same names as the original. The cases cover
 * captured locals, method calls, a nested lambda and each node kind the converter supports. The
 * last case checks that creating an object inside a predicate is refused.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using com.galnotia.sw.core.system.linq.expressions.expression;
using Xunit;

namespace com.galnotia.sw.core.system.tests
{
    public class ConverterTests
    {
        public class Person
        {
            public string Name;
            public int Age { get; set; }
            public string Nick { get; set; }
            public object Tag { get; set; }
            public int[] Scores { get; set; }
        }

        /// <summary>
        /// The rows differ in a null Nick, the type of Tag and an empty Scores, so different
        /// branches of each predicate select different rows.
        /// </summary>
        private static readonly Person[] People =
        {
            new Person { Name = "Ann", Age = 31, Tag = "t", Scores = new[] { 1, 2 } },
            new Person { Name = "Bob", Age = 17, Nick = "Bobby", Tag = 5, Scores = new int[0] },
            new Person { Name = "Al", Age = 45, Scores = new[] { 3 } },
        };

        private static async Task AssertSameAnswers(Expression<Func<Person, bool>> Predicate)
        {
            var Json = await Converter.SerializeAsync(Predicate);
            var Rebuilt = await Converter.DeserializeAsync<Person>(Json);
            // Comparing the names in order checks that both trees select the same rows in the same
            // sequence.
            Assert.Equal(People.Where(Predicate.Compile()).Select(p => p.Name), People.Where(Rebuilt.Compile()).Select(p => p.Name));
        }

        [Fact]
        public async Task SendsPredicateAsText()
        {
            // Min is a local, so the lambda reads it as a captured variable and it is sent as the
            // constant 18.
            var Min = 18;
            await AssertSameAnswers(x => x.Name == "Ann" && x.Age > 30);
            await AssertSameAnswers(x => !x.Name.StartsWith("A"));
            await AssertSameAnswers(x => x.Age >= Min);
            await AssertSameAnswers(x => new[] { 17, 45 }.Contains(x.Age));
        }

        [Fact]
        public async Task RebuildsEveryKindOfNodeAndRefusesOthers()
        {
            await AssertSameAnswers(x => (x.Nick ?? x.Name) == "Bobby" || x.Age * 2 - 1 > 80 % 7 + 60);
            await AssertSameAnswers(x => x.Tag is string && (x.Tag as string) != null && -x.Age < -20);
            // This predicate covers Conditional, ArrayLength, ArrayIndex and a Convert to long.
            await AssertSameAnswers(x => (x.Scores.Length > 0 ? x.Scores[0] : 0) >= 1 && (long)x.Age != 31L);
            // The lambda inside Any is a second Lambda node, and its parameter s joins the shared
            // parameter table.
            await AssertSameAnswers(x => x.Name != string.Empty && x.Scores.Any(s => s > 2));
            // The predicate contains new Person(), so serialization has to fail with a message
            // that names the New node kind.
            var Error = await Assert.ThrowsAsync<NotSupportedException>(() => Converter.SerializeAsync<Person>(x => new Person().Age == x.Age));
            Assert.Contains("New", Error.Message);
        }
    }
}
