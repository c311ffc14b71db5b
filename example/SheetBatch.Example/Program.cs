namespace SheetBatch.Example { static class Program { static void Main() { } } }
