namespace Rhino { static class Program { static void Main() {} } }
