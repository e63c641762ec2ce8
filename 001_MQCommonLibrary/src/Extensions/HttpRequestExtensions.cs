using Microsoft.AspNetCore.Http;

namespace MQCommonLibrary.Extensions;

public static class HttpRequestExtensions
{
    /// <summary>
    /// Записать в ответ сообщение с объектом
    /// </summary>
    /// <typeparam name="T">Класс объекта</typeparam>
    /// <param name="request">Информация о запросе</param>
    /// <param name="obj">Объект для передачи в сообщении</param>
    public static Task Ok<T>(
        this HttpRequest request,
        T? obj = null)
        where T : class
    {
        // The status has to be set before the body is written, because the first write sends the
        // headers. A null object leaves a 200 with an empty body.
        request.HttpContext.Response.StatusCode = StatusCodes.Status200OK;

        return obj is null ? Task.CompletedTask : request.HttpContext.Response.WriteAsJsonAsync(obj);
    }

    /// <summary>
    /// Записать в ответ сообщение с кодом 200
    /// </summary>
    /// <param name="request">Информация о запросе</param>
    /// <param name="errorString">Сообщение для ответа</param>
    public static Task Ok(
        this HttpRequest request,
        string? errorString = null)
    {
        return request.SendMessage(StatusCodes.Status200OK, errorString);
    }

    /// <summary>
    /// Записать в ответ сообщение с кодом 404
    /// </summary>
    /// <param name="request">Информация о запросе</param>
    /// <param name="errorString">Сообщение для ответа</param>
    public static Task NotFound(
        this HttpRequest request,
        string? errorString = null)
    {
        return request.SendMessage(StatusCodes.Status404NotFound, errorString);
    }

    /// <summary>
    /// Записать в ответ сообщение с кодом 403
    /// </summary>
    /// <param name="request">Информация о запросе</param>
    /// <param name="errorString">Сообщение для ответа</param>
    public static Task Forbidden(
        this HttpRequest request,
        string? errorString = null)
    {
        return request.SendMessage(StatusCodes.Status403Forbidden, errorString);
    }

    /// <summary>
    /// Записать в ответ сообщение с кодом 409
    /// </summary>
    /// <param name="request">Информация о запросе</param>
    /// <param name="errorString">Сообщение для ответа</param>
    public static Task Conflict(
        this HttpRequest request,
        string? errorString = null)
    {
        return request.SendMessage(StatusCodes.Status409Conflict, errorString);
    }

    /// <summary>
    /// Shared by all the status helpers. A null message sets only the status code and writes no
    /// body. The text is written as plain text, not JSON.
    /// </summary>
    private static Task SendMessage(
        this HttpRequest request,
        int statusCode,
        string? message)
    {
        request.HttpContext.Response.StatusCode = statusCode;

        return message is null
            ? Task.CompletedTask
            : request.HttpContext.Response.WriteAsync(message);
    }
}
