/*
 * Sends one queue message as an HTML e-mail. The raw XML message first goes to a transform API,
 * and the result becomes the HTML body. The same raw XML is then parsed for the recipient and
 * subject elements whose names MailOptions supplies. SMTP host, port, sender, credentials and TLS
 * come from CodMailOptions. Each "cid:" reference in the HTML is resolved through
 * LinkedResourcesStorage into an inline image. Failures are passed to the error handler and logged
 * inside this method, and the message is then given up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using MQCommonLibrary.HttpClients;
using MQCommonLibrary.Options;
using System.Net.Mime;
using MQHandlerMail.Options;

namespace MQHandlerMail.Services;

public class SmtpMailClientService : IMailClientService
{
    private readonly MailOptions _mailOptions;
    private readonly CodMailOptions _codMailOptions;
    private readonly ILogger<SmtpMailClientService> _logger;
    private readonly ErrorHandler.ErrorHandler _errorHandler;
    private readonly ITransformApiHttpClient _transformApiHttpClient;
    private readonly LinkedResourcesStorage _linkedResourcesStorage;

    public SmtpMailClientService(MailOptions mailOptions, CodMailOptions codMailOptions, ILogger<SmtpMailClientService> logger, ErrorHandler.ErrorHandler errorHandler, ITransformApiHttpClient transformApiHttpClient, LinkedResourcesStorage linkedResourcesStorage)
    {
        _mailOptions = mailOptions;
        _codMailOptions = codMailOptions;
        _logger = logger;
        _errorHandler = errorHandler;
        _transformApiHttpClient = transformApiHttpClient;
        _linkedResourcesStorage = linkedResourcesStorage;
    }

    public async Task SendMessageAsync(string message)
    {
        string? transformResult = null;
        try
        {
            // A thrown error and a null result both end at the warning below. The message is not
            // retried.
            transformResult = await _transformApiHttpClient.TransformResultAsync(message);
        }
        catch (Exception ex)
        {
            _errorHandler.HandleError(ex);
        }

        if (transformResult == null)
        {
            _logger.LogWarning("The message is not transformed and lost");
            return;
        }

        try
        {
            using SmtpClient smtpClient = new SmtpClient();
            using MailMessage mailMessage = new MailMessage();

            // Parse throws on text that is not XML, and First throws when no subject element
            // exists. The outer catch reports both as a lost message. Descendants matches elements
            // by name at any depth, so every recipient element counts.
            XElement messageElement = XElement.Parse(message);
            IEnumerable<XElement> recipients = messageElement.Descendants(_mailOptions.RecipientsXmlTag);
            XElement subjectFromXML = messageElement.Descendants(_mailOptions.MailSubjectXmlTag).First();

            mailMessage.From = new MailAddress(_codMailOptions.SMTPEmail);

            foreach (XElement recipient in recipients)
            {
                try
                {
                    // Each invalid address is reported and skipped, so one bad entry does not drop
                    // the others. If every address fails, To stays empty and Send throws, which
                    // the general catch handles.
                    mailMessage.To.Add(recipient.Value);
                }
                catch (Exception ex)
                {
                    _errorHandler.HandleError(ex);
                }
            }
            smtpClient.Host = _codMailOptions.SMTPHost;
            smtpClient.Port = _codMailOptions.SMTPPort;
            smtpClient.UseDefaultCredentials = false;
            // The login and NTLM modes both pass the configured login and password. Every other
            // value gets an empty credential.
            smtpClient.Credentials = _codMailOptions.SMTPAuth switch
            {
                SMTPAuth.NoAuthentication => new NetworkCredential(),
                SMTPAuth.UseAuthenticationLogin => new NetworkCredential(_codMailOptions.SMTPLogin, _codMailOptions.SMTPPass),
                SMTPAuth.UserAuthenticationNTLM => new NetworkCredential(_codMailOptions.SMTPLogin, _codMailOptions.SMTPPass),
                _ => new NetworkCredential()
            };
            // The enum is cast to int, so TLS is on only for values 1, 2 and 3. A value of 0, or
            // of 4 and above, leaves it off.
            smtpClient.EnableSsl = (int)_codMailOptions.SMTPUseTLS is > 0 and < 4;

            if (_mailOptions.UseCustomTimeout)
            {
                // Without the custom timeout, SmtpClient keeps its default of 100 seconds.
                smtpClient.Timeout = _mailOptions.SendTimeout;
            }

            AlternateView alternateView = AlternateView.CreateAlternateViewFromString(transformResult, new ContentType("text/html; charset=UTF-8"));

            // The pattern takes text from "cid:" up to the next double quote, so src="cid:blank"
            // yields "cid:blank". DistinctBy keeps one match per value, so an image referenced
            // twice is attached once.
            foreach (Match cidMatch in Regex.Matches(transformResult, "cid:[^\"]+").DistinctBy(m => m.Value))
            {
                LinkedResource? linkedResource = _linkedResourcesStorage.GetImageResourceByCid(cidMatch.Value);

                if (linkedResource is null)
                {
                    // A missing id is only logged. The mail still goes out with that reference
                    // unresolved.
                    _logger.LogWarning($"Linked Resource {cidMatch.Value} not found in storage. Addition skipped");
                }
                else
                {
                    alternateView.LinkedResources.Add(linkedResource);
                }
            }

            mailMessage.Subject = subjectFromXML.Value;
            mailMessage.AlternateViews.Add(alternateView);

            // Send is synchronous and blocks this thread for the whole SMTP exchange.
            smtpClient.Send(mailMessage);

            string recipientString = string.Join(", ", mailMessage.To.Select(rcpt => rcpt.Address));
            _logger.LogInformation("The message successfully sent to: " + recipientString);
        }
        catch (SmtpFailedRecipientException ex)
        {
            // This catch also receives SmtpFailedRecipientsException, which derives from this
            // type. Some recipients may still have received the message.
            _errorHandler.HandleError(ex);
            _logger.LogWarning("The message is not sent to one or more mail addresses");
        }
        catch (Exception ex)
        {
            _errorHandler.HandleError(ex);
            _logger.LogWarning("The message is not sent to mail addresses and lost");
        }
    }
}
