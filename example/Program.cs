namespace Velrofen.Example
{
    /// <summary>
    /// Starts the Bookshop.Prices scraping session on the server at localhost, port 8778,
    /// scrapes it and prints each record's values.
    /// </summary>
    public class Program
    {
        public static void Main(System.String[] args)
        {
            Velrofen.RemoteScrapingSession bookshop = new Velrofen.RemoteScrapingSession("Bookshop.Prices");
            Velrofen.DataSet books =
                (Velrofen.DataSet)bookshop.RelayCommand("SCRAPE#Bookshop.Prices");
            for (System.Int32 i = 0; i < books.NumDataRecords; ++i)
            {
                System.Console.WriteLine(books[i, "Title"] + " costs " + books[i, "Price"]);
            }
            bookshop.Disconnect();
        }
    }
}
