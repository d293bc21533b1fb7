/*
 * Creates a category lister and prints its maximum category-name size constant.
 */
using Sage.ComponentServices;

var lister = new ComCategoryLister();
System.Console.WriteLine($"MAX_CATEGORY_NAME_SIZE = {ComCategoryLister.MAX_CATEGORY_NAME_SIZE}");
