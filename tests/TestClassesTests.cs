/*
 * Checks that each of five classes, built with its parameterless constructor, returns the string
 * "test" from its test method.
 */
using Xunit;

namespace Tests
{
    public class TestClassesTests
    {
        [Fact]
        public void EachClassAnswersTest()
        {
            Assert.Equal("test", new CaltaLio.CaltaLio().test());
            Assert.Equal("test", new GarraRen.GarraRen().test());
            Assert.Equal("test", new CPActiveX4.CPActiveX4().test());
            Assert.Equal("test", new CPActiveX3.CPActiveX3().test());
            Assert.Equal("test", new CPActiveX1.CPActiveX1().test());
        }
    }
}
