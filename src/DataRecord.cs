using System;
using System.Collections;


namespace Velrofen
{
	/// <summary>
	/// Container for data extracted from web sites.<p />
	/// 
	/// This object is basically a Hashtable that associates String identifiers with pieces of data.
	/// The actual data will usually be of the String type, though more complex object types may also
	/// be used, in certain situations.<p />
	/// 
    /// To obtain particular pieces of information from a <code>DataRecord</code>, Use the <code>get(String)</code>
    /// method and pass in the identifer of the extracted element.
    /// <p />
    /// 
    /// In the following example we obtain instances of the <code>RemoteScrapingSession</code>
    /// and <code>DataRecord</code> classes and assume the session has already been configured
    /// to call the Store.AKA.TempProduct.Request scraping session on the screen-scraper server:<p />
    /// 
    /// <code>
    ///     Velrofen.DataSet temperatures = 
    ///         (Velrofen.DataSet)session.RelayCommand("SCRAPE#Store.AKA.TempProduct#Test");<br />
    ///     System.String currentTemp = ((Velrofen.DataRecord)temperatures[0]);
    /// </code>
	/// </summary>
	public class DataRecord : Hashtable
	{
	}
}
