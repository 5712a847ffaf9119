using Xunit;
public class Smoke { [Fact] public void Builds() { Assert.True(System.IO.File.Exists("Example.dll")); } }
