using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Web.Security;
using Oracle.DataAccess.Client;
using quaneLin.Core3.Data.OraDbHelpers;

namespace quanelin.Core3.Web.Providers
{
  /// <summary>
  /// Помощен клас
  /// </summary>
  internal static class OraDbAuacUtility
  {
    /// <summary>
    /// Конвертиране от DataSet към <see cref="MembershipUser"/>
    /// </summary>
    /// <param name="providername">Име на провайдъра за автентикация</param>
    /// <param name="userdata">Валиден DataSet</param>
    /// <returns><see cref="MembershipUser"/></returns>
    public static MembershipUser ToMembershipUser(string providername, DataSet userdata)
    {
      MembershipUserCollection users;
      // The first row wins when the query returns several users for one lookup.
      users = ToMembershipUserCollection(providername, userdata);
      if (users != null && users.Count > 0)
      {
        var userEnumerator = users.GetEnumerator();
        userEnumerator.Reset();
        // MoveNext is guaranteed true because Count was checked, so Current is the first user.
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
      // Only Tables[0] is used. A missing table or zero rows returns an empty collection, and a
      // null DataSet throws.
      if (usersdata.Tables.Count > 0 && usersdata.Tables[0].Rows.Count > 0)
      {
        foreach (DataRow rowU in usersdata.Tables[0].Rows)
        {
          var username = rowU["USERNAME"] as string;
          // USER_ID must be non-null and fit in Int32, or Convert.ToInt32 throws and the whole
          // conversion fails.
          var id = Convert.ToInt32(rowU["USER_ID"]);
          var email = rowU["EMAIL"] as string;
          // ACTIV may not be DBNull, because ToLower on the null from "as string" throws. The
          // match ignores case, so "TRUE" and "True" both mean approved.
          var activ = (rowU["ACTIV"] as string).ToLower() == "true";
          var desc = rowU["DESCRIPTION"] as string;
          // The email and description may be null. The lockout flag and all dates are
          // placeholders, not stored values.
          users.Add(new MembershipUser(providername, username, id, email, null, desc, activ,
            false, DateTime.MinValue, DateTime.MinValue,
            DateTime.MinValue, DateTime.MinValue, DateTime.MinValue));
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

        var list = new List<string>();
        foreach (DataRow rowU in roledata.Tables[0].Rows)
        {
          // A DBNull NAME appears in the result as null.
          list.Add(rowU["NAME"] as string);
        }
        return list.ToArray();
      }
      // Returning an empty array lets callers iterate without a null check.
      return new string[] { };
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
    /// <param name="connection">Oracle конекшън</param>
    /// <param name="timeout">Timeout</param>
    /// <param name="functionname">Име на функция</param>
    /// <param name="functionparams">Параметри</param>
    /// <returns>true/false</returns>
    public static bool ExecuteBoolFunction(OracleConnection connection,
      int timeout,
      string functionname,
      List<OracleParameter> functionparams)
    {
      // The function result is bound as Varchar2 and turned into bool inside OraDbUtility.
      return OraDbUtility.ExecuteBoolFunction(connection, timeout, functionname, functionparams, OracleDbType.Varchar2);
    }

    /// <summary>
    /// Задава Debug режим според флага за дебъгер
    /// </summary>
    public static void SetDebug()
    {
      // This is a process-wide static switch. Each call re-evaluates whether a debugger is
      // attached and can turn exception filtering off again.
      OraDbUtility.EnableExceptionFilters = Debugger.IsAttached;
    }
  }
}
