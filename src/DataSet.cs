using System;
using System.Collections;


namespace Velrofen
{
	/// <summary>
	/// A collection of <code>DataRecord</code> objects.<p />
    /// 
    /// <code>DataSet</code> objects serve as containers for data that was extracted during a
    /// call to a scraping session on a screen-scraper server.
    /// When a scraping session is executed, the accompanying procedure and extraction rule
    /// are typically executed multiple times, therefore screen-scraper collects appropriate
    /// data for each time the extraction rule is executed.<p />
    ///
    /// <code>DataSet</code> objects make it easy to process any data that may have been
    /// extracted during execution of a scraping session. To step through all elements of
    /// a <code>DataSet</code>, its <code>NumDataRecords</code> property should be
    /// passed to a for-loop to determine how many iterations the for-loop should execute.
    /// In each iteration of the for-loop, its <code>this[System.Int32]</code> indexer
    /// can be used to get a reference to a <code>DataRecord</code> object.
    /// This <code>DataRecord</code> object can be used to retrieve individual pieces
    /// of data that were extracted using the <code>get(String)</code> method and the identifier
    /// of the extracted information that is to be retrieved.<p />
    /// 
    /// In the following example we obtain instances of the <code>RemoteScrapingSession</code>
    /// and <code>DataSet</code> classes and assume the session has already been configured
    /// to call the Store.AKA.ScheduledMarkdowns.Request scraping session on the screen-scraper server:<p />
    /// 
    /// <code>
    ///     Velrofen.DataSet markdowns = 
    ///         (Velrofen.DataSet)session.RelayCommand("SCRAPE#Store.AKA.ScheduledMarkdowns#Test");<br />
    ///     for(System.Int32 i=0; i&lt;markdowns.NumDataRecords; i++)<br />
    ///     {<br />
    ///         System.String product = markdowns[i, "ProductName"];<br />
    ///         System.String newPrice = markdowns[i, "Sale"];<br />
    ///         System.String front = markdowns[i, "FrontImage"];<br />
	///         System.Console.WriteLine(product + " is now only " + newPrice + "!");
	///		}
    /// </code>
	/// </summary>
	public class DataSet
	{
		private ArrayList list;

		/// <summary>
		/// Constructs a DataSet with the given ArrayList of DataRecords.
		/// </summary>
		/// <param name="al">An ArrayList of DataRecords with which to populate this new DataSet</param>
		public DataSet(ArrayList al)
		{
			// The list is kept by reference, not copied, so later changes the caller makes to al
			// show up in this DataSet, and a null al makes NumDataRecords and both indexers throw.
			list = al;
		}
        /// <summary>
        /// Constructs an empty DataSet.
        /// </summary>
		public DataSet()
		{
			list = new ArrayList();
		}

		/// <summary>
		/// An ArrayList containing all of the DataRecords in this DataSet.
		/// </summary>
		public ArrayList AllDataRecords
		{
			get
			{
				// Returns the live backing list; adding or removing items through it changes this
				// DataSet directly.
				return list;
			}
		}

		/// <summary>
		/// The number of DataRecords contained within this DataSet.
		/// </summary>
		public System.Int32 NumDataRecords
		{
			get
			{
				return list.Count;
			}
		}

		/// <summary>
		/// A reference to an individual DataRecord. Argument is the (zero-based)
		/// index of the desired element.
		/// </summary>
		/// <param name="dataRecordNumber">The number of the DataRecord to retrieve; the first 
		/// DataRecord is 0.</param>
		/// <returns>A DataRecord</returns>
		public DataRecord this[System.Int32 dataRecordNumber]
		{
			get
			{
				// The cast throws InvalidCastException if the list holds anything other than a
				// DataRecord, and an index outside 0 to NumDataRecords - 1 throws
				// ArgumentOutOfRangeException.
				return (DataRecord)list[dataRecordNumber];
			}
		}

        /// <summary>
        /// Returns a value for the data that was extracted for the DataRecord represented by <code>dataRecordNumber</code>
        /// and the value labeled by <code>identifier</code> in screen-scraper when the server scraped.
        /// </summary>
        /// <param name="dataRecordNumber">The number of the DataRecord from which to get the value; the first 
		/// DataRecord is 0.</param>
        /// <param name="identifier">The identifier that was used to label the extracted value
        /// in the extraction rule that was used on the screen-scraper server</param>
        /// <returns>The extracted value that corresponds to 
        /// the DataRecord with the number equal to dataRecordNumber and the identifier equal to the <code>identifier</code> argument.
        /// Returns null if no value is found for the scenario specified.</returns>
		public System.String this[System.Int32 dataRecordNumber, System.String identifier]
		{
			get
			{
                // An out-of-range dataRecordNumber throws rather than returning null; null comes
                // back only when the record has no such identifier.
                DataRecord ar = (DataRecord)list[dataRecordNumber];
				// A value stored under the identifier that is not a string makes this cast throw
				// InvalidCastException.
				return (System.String)ar[identifier];
			}
		}
		
	}
}
