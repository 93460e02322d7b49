using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Web.Security;
using quaneLin.Core3.Data.OleDbHelpers;

namespace quanelin.Core3.Web.Providers
{
  /// <summary>
  /// Помощен клас
  /// </summary>
  internal static class OleDbAuacUtility
  {
    /// <summary>
    /// Конвертиране от DataSet към <see cref="MembershipUser"/>
    /// </summary>
    /// <param name="providername">Име на провайдъра за автентикация</param>
    /// <param name="userdata">Валиден DataSet</param>
    /// <returns><see cref="MembershipUser"/></returns>
    public static MembershipUser ToMembershipUser(string providername, DataSet userdata)
    {
      // Reuses this class's own row mapping, so OLE DB users are built the same way as in the
      // Oracle helper.
      MembershipUserCollection users = ToMembershipUserCollection(providername, userdata);
      if (users != null && users.Count > 0)
      {
        // Count is above zero, so the enumerator reaches the first user; only that one is returned
        // and any extra rows are dropped.
        var userEnumerator = users.GetEnumerator();
        userEnumerator.Reset();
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
      // Only the first table is read; an empty or table-less DataSet gives an empty collection,
      // while a null DataSet throws.
      if (usersdata.Tables.Count > 0 && usersdata.Tables[0].Rows.Count > 0)
      {
        foreach (DataRow rowU in usersdata.Tables[0].Rows)
        {
          var username = rowU["USERNAME"] as string;
          // Convert.ToInt32 throws on DBNull or on values beyond Int32 range, so every row needs a
          // numeric USER_ID.
          var id = Convert.ToInt32(rowU["USER_ID"]);
          var email = rowU["EMAIL"] as string;
          // A null or DBNull ACTIV throws here. Any text other than "true", ignoring case, marks
          // the user as not approved.
          var activ = (rowU["ACTIV"] as string).ToLower() == "true";
          var desc = rowU["DESCRIPTION"] as string;
          // Fields the query does not return are filled with fixed values: no password question,
          // not locked out, and MinValue for all five dates.
          users.Add(new MembershipUser(providername, username, id, email, null, desc, activ,
            false, DateTime.MinValue, DateTime.MinValue,
            DateTime.MinValue, DateTime.MinValue, DateTime.MinValue));
        }
      }
      return users;
    }

    /// <summary>
    /// Конвертиране от DataSet към <see cref="String"> []</see>
    /// </summary>
    /// <param name="roledata">Валиден DataSet</param>
    /// <returns><see cref="String"> []</see></returns>
    public static string[] ToRoleNamesArray(DataSet roledata)
    {
      if (roledata.Tables.Count > 0 && roledata.Tables[0].Rows.Count > 0)
      {
        var list = new List<string>();
        foreach (DataRow rowU in roledata.Tables[0].Rows)
        {
          // Rows with a DBNull NAME add null entries instead of being filtered out.
          list.Add(rowU["NAME"] as string);
        }
        return list.ToArray();
      }
      // The empty-result case returns a new empty array, never null.
      return new string[] { };
    }

    /// <summary>
    /// Конвертиране от DataSet към <see cref="String"> []</see>
    /// </summary>
    /// <param name="usersdata">Валиден DataSet</param>
    /// <returns><see cref="String"> []</see></returns>
    public static string[] ToUserNamesArray(DataSet usersdata)
    {
      if (usersdata.Tables.Count > 0 && usersdata.Tables[0].Rows.Count > 0)
      {
        var list = new List<string>();
        foreach (DataRow rowU in usersdata.Tables[0].Rows)
        {
          list.Add(rowU["USERNAME"] as string);
        }
        return list.ToArray();
      }
      return new string[] { };
    }

    /// <summary>
    /// Изпълнение на функция и конвертиране резултата от VarChar(1) до bool
    /// </summary>
    /// <param name="connection">OleDb конекшън</param>
    /// <param name="timeout">Timeout</param>
    /// <param name="functionname">Име на функция</param>
    /// <param name="functionparams">Параметри</param>
    /// <returns>true/false</returns>
    public static bool ExecuteBoolFunction(OleDbConnection connection,
      int timeout,
      string functionname,
      List<OleDbParameter> functionparams)
    {
      // The function's result is read as a VarChar; converting that text to bool is left to
      // OleDbUtility.
      return OleDbUtility.ExecuteBoolFunction(connection, timeout, functionname, functionparams, OleDbType.VarChar);
    }
  }
}
