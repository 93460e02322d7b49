using System.Data;
using System.Web.Security;

namespace quanelin.Core3.Web.Providers
{
  /// <summary>
  /// Помощен клас
  /// </summary>
  internal static class AuacUtility
  {
    /// <summary>
    /// Конвертиране от DataSet към <see cref="MembershipUser"/>
    /// </summary>
    /// <param name="providername">Име на провайдъра за автентикация</param>
    /// <param name="userdata">Валиден DataSet</param>
    /// <returns><see cref="MembershipUser"/></returns>
    public static MembershipUser ToMembershipUser(string providername, DataSet userdata)
    {
      // Delegates to the Oracle helper, so a change to row mapping there changes the users
      // returned here.
      MembershipUserCollection users;
      users = OraDbAuacUtility.ToMembershipUserCollection(providername, userdata);
      // An empty result set yields null, not an empty user.
      if (users != null && users.Count > 0)
      {
        var userEnumerator = users.GetEnumerator();
        userEnumerator.Reset();
        // The collection is known to be non-empty here, so MoveNext succeeds and Current is the
        // first row's user; later rows are ignored.
        userEnumerator.MoveNext();
        return userEnumerator.Current as MembershipUser;
      }
      return null;
    }

    /// <summary>
    /// Конвертиране от DataSet към <see cref="MembershipUserCollection"/>
    /// </summary>
    /// <param name="providername">Име на провайдъра за автентикация</param>
    /// <param name="usersdata">Валиден DataSet</param>
    /// <returns><see cref="MembershipUserCollection"/></returns>
    public static MembershipUserCollection ToMembershipUserCollection(string providername, DataSet usersdata)
    {
      var users = new MembershipUserCollection();
      // No table or no rows gives an empty collection, never null; a null DataSet throws.
      if (usersdata.Tables.Count > 0 && usersdata.Tables[0].Rows.Count > 0)
      {
        foreach (DataRow rowU in usersdata.Tables[0].Rows)
        {
          var username = rowU["USERNAME"] as string;
          var id = System.Convert.ToInt32(rowU["USER_ID"]);
          var email = rowU["EMAIL"] as string;
          // ACTIV must be a non-null string; DBNull makes "as string" null and ToLower throws.
          // Only "true" in any case counts as approved, so "1" or "Y" means inactive.
          var activ = (rowU["ACTIV"] as string).ToLower() == "true";
          var desc = rowU["DESCRIPTION"] as string;
          // Password question is null, locked-out is false and every date is DateTime.MinValue
          // because the query supplies none of them.
          users.Add(new MembershipUser(providername, username, id, email, null, desc, activ,
            false, System.DateTime.MinValue, System.DateTime.MinValue,
            System.DateTime.MinValue, System.DateTime.MinValue, System.DateTime.MinValue));
        }
      }
      return users;
    }

    /// <summary>
    /// Конвертиране от DataSet към <see cref="System.String"> []</see>
    /// </summary>
    /// <param name="roledata">Валиден DataSet</param>
    /// <returns><see cref="System.String"> []</see></returns>
    public static string[] ToRoleNamesArray(DataSet roledata)
    {
      if (roledata.Tables.Count > 0 && roledata.Tables[0].Rows.Count > 0)
      {
        
        var list = new System.Collections.Generic.List<string>();
        foreach (DataRow rowU in roledata.Tables[0].Rows)
        {
          // A DBNull NAME becomes a null entry rather than being skipped, so the array length
          // always equals the row count.
          list.Add(rowU["NAME"] as string);
        }
        return list.ToArray();
      }
      // Callers get an empty array instead of null when there are no roles.
      return new string[]{};
    }

    /// <summary>
    /// Конвертиране от DataSet към <see cref="System.String"> []</see>
    /// </summary>
    /// <param name="usersdata">Валиден DataSet</param>
    /// <returns><see cref="System.String"> []</see></returns>
    public static string[] ToUserNamesArray(DataSet usersdata)
    {
      if (usersdata.Tables.Count > 0 && usersdata.Tables[0].Rows.Count > 0)
      {

        var list = new System.Collections.Generic.List<string>();
        foreach (DataRow rowU in usersdata.Tables[0].Rows)
        {
          // A DBNull USERNAME is kept as a null entry.
          list.Add(rowU["USERNAME"] as string);
        }
        return list.ToArray();
      }
      return new string[]{};
    }
  }
}
