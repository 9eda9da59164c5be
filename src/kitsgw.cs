//------------------------------------------------------------------------------
// Клиент (proxy) SOAP-шлюза СО "kitsgw", созданный по WSDL шлюза (wsdl.exe, document/literal),
// с добавленным конструктором: адрес шлюза, учётные данные и proxy.
// Операции: Put (отправить сообщение, ответ - CorrelId) и Get (получить ответ по MsgId = CorrelId).
// Пока ответа нет, шлюз отвечает SOAP fault с кодом MQ 2033.
//------------------------------------------------------------------------------

using System;
using System.ComponentModel;
using System.Net;
using System.Threading;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

[DesignerCategory("code")]
[WebServiceBinding(Name = "kitsgwSoap", Namespace = "http://kits.so-ups.ru/gw")]
public partial class kitsgw : SoapHttpClientProtocol
{
    /// <summary>
    /// Created on the first PutAsync call and reused after that. It sends the completion to
    /// OnPutOperationCompleted, which turns it into the PutCompleted event.
    /// </summary>
    private SendOrPostCallback PutOperationCompleted;

    /// <summary>
    /// Created on the first GetAsync call and reused, in the same way as PutOperationCompleted.
    /// </summary>
    private SendOrPostCallback GetOperationCompleted;

    /// <summary>
    /// Клиент шлюза по адресу url: учётные данные шлюза и proxy (пустой proxyUrl - без proxy)
    /// </summary>
    public kitsgw(string url, string userName, string password, string proxyUrl, bool proxyUseNTLM, string proxyUser, string proxyPassword)
    {
        this.Url = url;
        // Gateway credentials are set only when a user name is given. PreAuthenticate lets
        // requests after the first authenticated one send the authorization header without waiting
        // for a 401 challenge.
        if (!string.IsNullOrEmpty(userName))
        {
            this.Credentials = new NetworkCredential(userName, password);
            this.PreAuthenticate = true;
        }
        if (!string.IsNullOrEmpty(proxyUrl))
        {
            // The second argument is BypassOnLocal, so local addresses are reached directly and
            // not through the proxy.
            var proxy = new WebProxy(proxyUrl, true);
            // For NTLM the credentials are cached under the proxy address and the "NTLM" scheme.
            // An empty proxyUser falls back to the default network credentials of the running
            // account. Without NTLM and without proxyUser, the proxy gets no credentials at all.
            if (proxyUseNTLM)
            {
                var cache = new CredentialCache();
                cache.Add(proxy.Address, "NTLM", string.IsNullOrEmpty(proxyUser) ? CredentialCache.DefaultNetworkCredentials : new NetworkCredential(proxyUser, proxyPassword));
                proxy.Credentials = cache;
            }
            else if (!string.IsNullOrEmpty(proxyUser))
                proxy.Credentials = new NetworkCredential(proxyUser, proxyPassword);
            this.Proxy = proxy;
        }
    }

    public event PutCompletedEventHandler PutCompleted;

    public event GetCompletedEventHandler GetCompleted;

    /// <summary>
    /// Bare parameter style makes the Put object itself the SOAP body element, with no wrapper
    /// named after the method.
    /// </summary>
    [SoapDocumentMethod("http://kits.so-ups.ru/gw/Put", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
    [return: XmlElement("PutResponse", Namespace = "http://kits.so-ups.ru/gw")]
    public PutResponse Put([XmlElement(Namespace = "http://kits.so-ups.ru/gw")] Put Put)
    {
        // Invoke serializes the request and returns the deserialized response parts, so results[0]
        // is the PutResponse. A SOAP fault from the gateway is thrown as a SoapException and is
        // not returned.
        object[] results = this.Invoke("Put", new object[] { Put });
        return (PutResponse)results[0];
    }

    public void PutAsync(Put Put)
    {
        this.PutAsync(Put, null);
    }

    public void PutAsync(Put Put, object userState)
    {
        if (this.PutOperationCompleted == null)
            this.PutOperationCompleted = new SendOrPostCallback(this.OnPutOperationCompleted);
        // Goes through InvokeOffContext, so the completion does not depend on the caller's
        // synchronization context.
        this.InvokeOffContext("Put", new object[] { Put }, this.PutOperationCompleted, userState);
    }

    private void OnPutOperationCompleted(object arg)
    {
        // With no handler subscribed, the result is dropped, and so is any error it carries.
        if (this.PutCompleted != null)
        {
            var invokeArgs = (InvokeCompletedEventArgs)arg;
            // Error, Cancelled and UserState are passed on unchanged. A failure surfaces only when
            // the handler reads Result.
            this.PutCompleted(this, new PutCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
        }
    }

    [SoapDocumentMethod("http://kits.so-ups.ru/gw/Get", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
    [return: XmlElement("GetResponse", Namespace = "http://kits.so-ups.ru/gw")]
    public GetResponse Get([XmlElement(Namespace = "http://kits.so-ups.ru/gw")] Get Get)
    {
        // While the reply for MsgId is not ready, the gateway answers with the 2033 fault. Invoke
        // throws that fault as a SoapException, so the caller calls Get again with the same MsgId.
        object[] results = this.Invoke("Get", new object[] { Get });
        return (GetResponse)results[0];
    }

    public void GetAsync(Get Get)
    {
        this.GetAsync(Get, null);
    }

    public void GetAsync(Get Get, object userState)
    {
        if (this.GetOperationCompleted == null)
            this.GetOperationCompleted = new SendOrPostCallback(this.OnGetOperationCompleted);
        this.InvokeOffContext("Get", new object[] { Get }, this.GetOperationCompleted, userState);
    }

    private void OnGetOperationCompleted(object arg)
    {
        if (this.GetCompleted != null)
        {
            var invokeArgs = (InvokeCompletedEventArgs)arg;
            this.GetCompleted(this, new GetCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
        }
    }

    /// <summary>
    /// Асинхронный вызов, события завершения - в потоках пула, а не в контексте вызывающего
    /// (вызывающий ждёт ответ, блокируя свой поток)
    /// </summary>
    private void InvokeOffContext(string methodName, object[] parameters, SendOrPostCallback callback, object userState)
    {
        // InvokeAsync captures the current SynchronizationContext for its completion callback.
        // With the context cleared here, the callback runs on a pool thread. If the callback were
        // posted to the caller's context while that thread is blocked waiting for it, it would
        // never run.
        var context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            this.InvokeAsync(methodName, parameters, callback, userState);
        }
        finally
        {
            // The caller's own context is put back even when InvokeAsync throws, so the calling
            // thread is left as it was.
            SynchronizationContext.SetSynchronizationContext(context);
        }
    }

    /// <summary>
    /// Cancels only the pending call that was started with this same userState object.
    /// </summary>
    public new void CancelAsync(object userState)
    {
        base.CancelAsync(userState);
    }
}

/// <summary>
/// Сообщение шлюзу: отправитель, адресат, данные
/// </summary>
[XmlType(AnonymousType = true, Namespace = "http://kits.so-ups.ru/gw")]
public partial class Put
{
    public string From;

    public string To;

    public XmlElement InData;
}

[XmlType(AnonymousType = true, Namespace = "http://kits.so-ups.ru/gw")]
public partial class PutResponse
{
    /// <summary>
    /// The gateway's identifier for the sent message. It is sent back as Get.MsgId to fetch the
    /// answer.
    /// </summary>
    public string CorrelId;
}

/// <summary>
/// Запрос ответа по идентификатору сообщения (CorrelId операции Put)
/// </summary>
[XmlType(AnonymousType = true, Namespace = "http://kits.so-ups.ru/gw")]
public partial class Get
{
    public string MsgId;
}

[XmlType(AnonymousType = true, Namespace = "http://kits.so-ups.ru/gw")]
public partial class GetResponse
{
    /// <summary>
    /// The answer element. It is only read when Get returns instead of throwing a fault.
    /// </summary>
    public XmlElement OutData;
}

public delegate void PutCompletedEventHandler(object sender, PutCompletedEventArgs e);

public partial class PutCompletedEventArgs : AsyncCompletedEventArgs
{
    private object[] results;

    internal PutCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) :
        base(exception, cancelled, userState)
    {
        this.results = results;
    }

    public PutResponse Result
    {
        get
        {
            // If the call failed, this throws TargetInvocationException with the error inside; if
            // it was cancelled, it throws InvalidOperationException. So reading Result never hands
            // out a missing response in silence.
            this.RaiseExceptionIfNecessary();
            return (PutResponse)this.results[0];
        }
    }
}

public delegate void GetCompletedEventHandler(object sender, GetCompletedEventArgs e);

public partial class GetCompletedEventArgs : AsyncCompletedEventArgs
{
    private object[] results;

    internal GetCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) :
        base(exception, cancelled, userState)
    {
        this.results = results;
    }

    public GetResponse Result
    {
        get
        {
            // As in PutCompletedEventArgs: a failed Get, such as the 2033 fault, throws here
            // instead of returning a response.
            this.RaiseExceptionIfNecessary();
            return (GetResponse)this.results[0];
        }
    }
}
