/// <summary>
/// Holds a single query string that is set at construction.
/// </summary>
public class QueryTxn
{
	public string query;

	public QueryTxn(string query)
	{
		this.query = query;
	}
}
