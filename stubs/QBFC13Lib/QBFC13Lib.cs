// Stand-in for the QuickBooks SDK's QBFC13Lib, with only the members the Upload Client calls.
// There is no QuickBooks here: a company file is a plain XML file of this stand-in's own,
//   <Company>
//     <Customer ListID="" Name="" FirstName="" LastName="" IsActive="true" Phone="" AltPhone=""
//               Mobile="" Email="" TimeCreated="" ParentRef="" />
//     <Invoice TxnID="" TxnDate="" DueDate="" TimeModified="" CustomerRef="" BalanceRemaining="" Class="" />
//     <SalesReceipt TxnID="" TxnDate="" TimeModified="" CustomerRef="" Class="" />
//     <Employee ListID="" Name="" />
//   </Company>
// and the file that QuickBooks has open is the one the environment variable QUICKBOOKS_OPEN_FILE names.
// Company.xml beside this file, built into bin/QuickBooks, is one.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace QBFC13Lib
{
  public enum ENConnectionType { ctUnknown, ctLocalQBD, ctRemoteQBD, ctLocalQBDLaunchUI, ctRemoteQBOE }

  public enum ENOpenMode { omSingleUser, omMultiUser, omDontCare }

  public enum ENResponseType { rtHostQueryRs, rtInvoiceQueryRs, rtSalesReceiptQueryRs, rtCustomerQueryRs }

  public interface IQBAuthPreferences
  {
    void PutIsReadOnly(bool isReadOnly);
  }

  public interface IQBSessionManager
  {
    IQBAuthPreferences QBAuthPreferences { get; }
    void OpenConnection2(string appID, string appName, ENConnectionType connType);
    void BeginSession(string qbFile, ENOpenMode openMode);
    string GetCurrentCompanyFileName();
    IMsgSetRequest CreateMsgSetRequest(string country, short qbXMLMajorVersion, short qbXMLMinorVersion);
    IMsgSetResponse DoRequests(IMsgSetRequest request);
    void EndSession();
    void CloseConnection();
  }

  class AuthPreferences : IQBAuthPreferences
  {
    public bool IsReadOnly;
    public void PutIsReadOnly(bool isReadOnly) { IsReadOnly = isReadOnly; }
  }

  public class QBSessionManager : IQBSessionManager
  {
    readonly AuthPreferences preferences = new AuthPreferences();
    bool connected;
    string fileName;
    XElement company;

    /// <summary>The versions of qbXML this stand-in answers the host query with.</summary>
    public static readonly string[] SupportedVersions = { "1.0", "12.0", "13.0" };

    public IQBAuthPreferences QBAuthPreferences { get { return preferences; } }

    public void OpenConnection2(string appID, string appName, ENConnectionType connType)
    {
      connected = true;
    }

    /// <summary>
    /// Opens the named company file, or for a null or empty name the one QuickBooks has open.
    /// A file that can't be opened raises COMException, as the SDK does.
    /// </summary>
    public void BeginSession(string qbFile, ENOpenMode openMode)
    {
      if (!connected)
        throw new COMException("A connection must be opened before a session begins.");
      var name = string.IsNullOrEmpty(qbFile) ? Environment.GetEnvironmentVariable("QUICKBOOKS_OPEN_FILE") : qbFile;
      try
      {
        company = XDocument.Load(name).Root;
        fileName = name;
      }
      catch (Exception e)
      {
        throw new COMException("Could not start QuickBooks session with company file " + name, e);
      }
    }

    public string GetCurrentCompanyFileName()
    {
      return fileName;
    }

    public IMsgSetRequest CreateMsgSetRequest(string country, short qbXMLMajorVersion, short qbXMLMinorVersion)
    {
      if (company == null)
        throw new COMException("No session has begun.");
      return new MsgSetRequest();
    }

    public IMsgSetResponse DoRequests(IMsgSetRequest request)
    {
      if (company == null)
        throw new COMException("No session has begun.");
      return new MsgSetResponse(((MsgSetRequest)request).Queries.Select(q => q.Answer(company)).ToList());
    }

    public void EndSession()
    {
      company = null;
    }

    public void CloseConnection()
    {
      connected = false;
    }
  }

  // Values and lists

  public interface IQBStringType { string GetValue(); }
  public interface IQBIDType { string GetValue(); }
  public interface IQBDateType { DateTime GetValue(); }
  public interface IQBDateTimeType { DateTime GetValue(); void SetValue(DateTime value, bool asDateOnly); }
  public interface IQBAmountType { double GetValue(); }
  public interface IQBENResponseTypeType { ENResponseType GetValue(); }

  class Value<T> : IQBStringType, IQBIDType, IQBDateType, IQBDateTimeType, IQBAmountType, IQBENResponseTypeType
  {
    public T Content;
    public Value(T content) { Content = content; }
    string IQBStringType.GetValue() { return (string)(object)Content; }
    string IQBIDType.GetValue() { return (string)(object)Content; }
    DateTime IQBDateType.GetValue() { return (DateTime)(object)Content; }
    DateTime IQBDateTimeType.GetValue() { return (DateTime)(object)Content; }
    void IQBDateTimeType.SetValue(DateTime value, bool asDateOnly) { Content = (T)(object)(asDateOnly ? value.Date : value); }
    double IQBAmountType.GetValue() { return (double)(object)Content; }
    ENResponseType IQBENResponseTypeType.GetValue() { return (ENResponseType)(object)Content; }
  }

  public interface IBSTRList { int Count { get; } string GetAt(int index); void Add(string value); }

  class BSTRList : List<string>, IBSTRList
  {
    public string GetAt(int index) { return this[index]; }
  }

  // Requests

  public interface IModifiedDateRangeFilter { IQBDateTimeType FromModifiedDate { get; } IQBDateTimeType ToModifiedDate { get; } }
  public interface IORDateRangeFilter { IModifiedDateRangeFilter ModifiedDateRangeFilter { get; } }
  public interface IInvoiceFilter { IORDateRangeFilter ORDateRangeFilter { get; } }
  public interface IORInvoiceQuery { IInvoiceFilter InvoiceFilter { get; } }
  public interface IInvoiceQuery { IORInvoiceQuery ORInvoiceQuery { get; } }
  public interface ITxnFilter { IORDateRangeFilter ORDateRangeFilter { get; } }
  public interface IORTxnQuery { ITxnFilter TxnFilter { get; } }
  public interface ISalesReceiptQuery { IORTxnQuery ORTxnQuery { get; } }
  public interface IORCustomerListQuery { IBSTRList ListIDList { get; } }
  public interface ICustomerQuery { IORCustomerListQuery ORCustomerListQuery { get; } }

  public interface IMsgSetRequest
  {
    void AppendHostQueryRq();
    IInvoiceQuery AppendInvoiceQueryRq();
    ISalesReceiptQuery AppendSalesReceiptQueryRq();
    ICustomerQuery AppendCustomerQueryRq();
  }

  abstract class Query
  {
    public abstract Response Answer(XElement company);
  }

  class HostQuery : Query
  {
    public override Response Answer(XElement company)
    {
      var versions = new BSTRList();
      versions.AddRange(QBSessionManager.SupportedVersions);
      return new Response(ENResponseType.rtHostQueryRs, new HostRet { SupportedQBXMLVersionList = versions });
    }
  }

  /// <summary>The transactions of one kind whose TimeModified falls in the filter's range.</summary>
  class TxnQuery : Query, IInvoiceQuery, IORInvoiceQuery, IInvoiceFilter, ISalesReceiptQuery, IORTxnQuery, ITxnFilter, IORDateRangeFilter, IModifiedDateRangeFilter
  {
    readonly string element;
    readonly Value<DateTime> from = new Value<DateTime>(DateTime.MinValue);
    readonly Value<DateTime> to = new Value<DateTime>(DateTime.MaxValue);

    public TxnQuery(string element) { this.element = element; }

    public IORInvoiceQuery ORInvoiceQuery { get { return this; } }
    public IInvoiceFilter InvoiceFilter { get { return this; } }
    public IORTxnQuery ORTxnQuery { get { return this; } }
    public ITxnFilter TxnFilter { get { return this; } }
    public IORDateRangeFilter ORDateRangeFilter { get { return this; } }
    public IModifiedDateRangeFilter ModifiedDateRangeFilter { get { return this; } }
    public IQBDateTimeType FromModifiedDate { get { return from; } }
    public IQBDateTimeType ToModifiedDate { get { return to; } }

    public override Response Answer(XElement company)
    {
      var rets = new TxnRetList();
      rets.AddRange(company.Elements(element).Select(e => new TxnRet(e))
        .Where(t => from.Content <= t.TimeModified.GetValue() && t.TimeModified.GetValue() <= to.Content));
      return new Response(element == "Invoice" ? ENResponseType.rtInvoiceQueryRs : ENResponseType.rtSalesReceiptQueryRs, rets);
    }
  }

  /// <summary>The customers whose ListID is in the list; answered as qbXML by ToXMLString.</summary>
  class CustomerQuery : Query, ICustomerQuery, IORCustomerListQuery
  {
    readonly BSTRList ids = new BSTRList();
    public IORCustomerListQuery ORCustomerListQuery { get { return this; } }
    public IBSTRList ListIDList { get { return ids; } }

    public override Response Answer(XElement company)
    {
      var rets = new XElement("CustomerQueryRs", new XAttribute("statusCode", "0"),
        company.Elements("Customer").Where(c => ids.Contains((string)c.Attribute("ListID"))).Select(CustomerRet));
      return new Response(ENResponseType.rtCustomerQueryRs, null) { Xml = rets };
    }

    static XElement CustomerRet(XElement customer)
    {
      Func<string, XElement> field = name => customer.Attribute(name) == null ? null : new XElement(name, (string)customer.Attribute(name));
      return new XElement("CustomerRet",
        field("ListID"), field("TimeCreated"), field("Name"), field("IsActive"),
        customer.Attribute("ParentRef") == null ? null : new XElement("ParentRef", new XElement("ListID", (string)customer.Attribute("ParentRef"))),
        field("FirstName"), field("LastName"), field("Phone"), field("AltPhone"), field("Email"),
        customer.Attribute("Mobile") == null ? null : new XElement("AdditionalContactRef",
          new XElement("ContactName", "Mobile"), new XElement("ContactValue", (string)customer.Attribute("Mobile"))));
    }
  }

  class MsgSetRequest : IMsgSetRequest
  {
    public readonly List<Query> Queries = new List<Query>();

    T Append<T>(T query) where T : Query
    {
      Queries.Add(query);
      return query;
    }

    public void AppendHostQueryRq() { Append(new HostQuery()); }
    public IInvoiceQuery AppendInvoiceQueryRq() { return Append(new TxnQuery("Invoice")); }
    public ISalesReceiptQuery AppendSalesReceiptQueryRq() { return Append(new TxnQuery("SalesReceipt")); }
    public ICustomerQuery AppendCustomerQueryRq() { return Append(new CustomerQuery()); }
  }

  // Responses

  public interface IResponse { object Detail { get; } IQBENResponseTypeType Type { get; } }
  public interface IResponseList { int Count { get; } IResponse GetAt(int index); }
  public interface IMsgSetResponse { IResponseList ResponseList { get; } string ToXMLString(); }
  public interface IHostRet { IBSTRList SupportedQBXMLVersionList { get; } }
  public interface IQBBaseRef { IQBIDType ListID { get; } IQBStringType FullName { get; } }

  public interface IInvoiceRet
  {
    IQBIDType TxnID { get; }
    IQBDateType TxnDate { get; }
    IQBDateType DueDate { get; }
    IQBDateTimeType TimeModified { get; }
    IQBBaseRef CustomerRef { get; }
    IQBBaseRef ClassRef { get; }
    IQBAmountType BalanceRemaining { get; }
  }

  public interface ISalesReceiptRet
  {
    IQBIDType TxnID { get; }
    IQBDateType TxnDate { get; }
    IQBDateTimeType TimeModified { get; }
    IQBBaseRef CustomerRef { get; }
    IQBBaseRef ClassRef { get; }
  }

  public interface IInvoiceRetList { int Count { get; } IInvoiceRet GetAt(int index); }
  public interface ISalesReceiptRetList { int Count { get; } ISalesReceiptRet GetAt(int index); }
  public interface IEmployeeRet { IQBIDType ListID { get; } IQBStringType Name { get; } }

  class HostRet : IHostRet
  {
    public IBSTRList SupportedQBXMLVersionList { get; set; }
  }

  class BaseRef : IQBBaseRef
  {
    public IQBIDType ListID { get; set; }
    public IQBStringType FullName { get; set; }
  }

  class TxnRet : IInvoiceRet, ISalesReceiptRet
  {
    public TxnRet(XElement e)
    {
      Func<string, DateTime?> date = name => e.Attribute(name) == null ? (DateTime?)null : DateTime.Parse((string)e.Attribute(name), CultureInfo.InvariantCulture);
      TxnID = new Value<string>((string)e.Attribute("TxnID"));
      TxnDate = new Value<DateTime>(date("TxnDate").Value);
      DueDate = date("DueDate").HasValue ? new Value<DateTime>(date("DueDate").Value) : null;
      TimeModified = new Value<DateTime>(date("TimeModified").Value);
      CustomerRef = e.Attribute("CustomerRef") == null ? null : new BaseRef { ListID = new Value<string>((string)e.Attribute("CustomerRef")) };
      ClassRef = e.Attribute("Class") == null ? null : new BaseRef { FullName = new Value<string>((string)e.Attribute("Class")) };
      BalanceRemaining = e.Attribute("BalanceRemaining") == null ? null :
        new Value<double>(double.Parse((string)e.Attribute("BalanceRemaining"), CultureInfo.InvariantCulture));
    }

    public IQBIDType TxnID { get; private set; }
    public IQBDateType TxnDate { get; private set; }
    public IQBDateType DueDate { get; private set; }
    public IQBDateTimeType TimeModified { get; private set; }
    public IQBBaseRef CustomerRef { get; private set; }
    public IQBBaseRef ClassRef { get; private set; }
    public IQBAmountType BalanceRemaining { get; private set; }
  }

  class TxnRetList : List<TxnRet>, IInvoiceRetList, ISalesReceiptRetList
  {
    IInvoiceRet IInvoiceRetList.GetAt(int index) { return this[index]; }
    ISalesReceiptRet ISalesReceiptRetList.GetAt(int index) { return this[index]; }
  }

  class Response : IResponse
  {
    public Response(ENResponseType type, object detail)
    {
      Type = new Value<ENResponseType>(type);
      Detail = detail;
    }

    public object Detail { get; private set; }
    public IQBENResponseTypeType Type { get; private set; }
    public XElement Xml;
  }

  class MsgSetResponse : IMsgSetResponse, IResponseList
  {
    readonly List<Response> responses;

    public MsgSetResponse(List<Response> responses) { this.responses = responses; }

    public IResponseList ResponseList { get { return this; } }
    public int Count { get { return responses.Count; } }
    public IResponse GetAt(int index) { return responses[index]; }

    public string ToXMLString()
    {
      return new XDocument(new XDeclaration("1.0", null, null),
        new XElement("QBXML", new XElement("QBXMLMsgsRs", responses.Select(r => r.Xml)))).ToString();
    }
  }
}
