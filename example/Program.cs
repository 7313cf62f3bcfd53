// Usage: dotnet run --project example -- <workbook.xlsx> <worksheet> <outputDir> [selection]
string selection = args.Length > 3 ? args[3] : null;
System.Console.WriteLine(XlsxUtil.OpenXmlUtil.GetImagesPathsPlacedInCell(args[0], args[1], selection, args[2]));
