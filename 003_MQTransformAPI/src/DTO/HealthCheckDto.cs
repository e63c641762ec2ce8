namespace MQTransformAPI.DTO;

/// <summary>
/// Health report; it stays unhealthy unless it is explicitly set to true.
/// </summary>
public class HealthCheckDto
{
    /// <summary>
    /// Определяет отдает ли сервис корректные ответы.
    /// </summary>
    public bool IsHealth { get; set; } = false;

    /// <summary>
    /// Информация об ОС, в которой развернут микросервис.
    /// </summary>
    public string OSPlatformName { get; set; }

    /// <summary>
    /// Сообщение об ошибке. Не нулл если <see cref="IsHealth"/> = false.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Список имен шаблонов из файлового хранилища.
    /// </summary>
    public List<string>? NamesOfTemplates { get; set; }
}
