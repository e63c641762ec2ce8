namespace MQTransformAPI.Services;

/// <summary>
/// Abstraction over the file storage holding templates and XSLT transforms, kept in two separate
/// folders.
/// </summary>
public interface ISourcesStorageService
{
    /// <summary>
    /// Создает или перезаписывает файл шаблона.
    /// </summary>
    /// <param name="fileName">Имя создаваемого файла.</param>
    /// <param name="stream"><see cref="Stream"/> файла шаблона.</param>
    /// <returns></returns>
    public Task CreateOrRewriteTemplateAsync(string fileName, Stream stream);
    /// <summary>
    /// Создает или перезаписывает файл трансформации.
    /// </summary>
    /// <param name="fileName">Имя создаваемого файла.</param>
    /// <param name="stream"><see cref="Stream"/> файла трансформации.</param>
    /// <returns></returns>
    public Task CreateOrRewriteTransformAsync(string fileName, Stream stream);
    /// <summary>
    /// Получает выбранный файл шаблона в виде строки.
    /// </summary>
    /// <param name="fileName">Имя запрашиваемого файла.</param>
    /// <returns></returns>
    public Task<string> GetTemplateAsStringAsync(string fileName);
    /// <summary>
    /// Получает выбранный файл трансформации в виде строки.
    /// </summary>
    /// <param name="fileName">Имя запрашиваемого файла.</param>
    /// <returns></returns>
    public Task<string> GetTransformAsStringAsync(string fileName);
    /// <summary>
    /// Удаляет файл шаблона.
    /// </summary>
    /// <param name="fileName">Имя файла.</param>
    public void DeleteTemplate(string fileName);
    /// <summary>
    /// Удаляет файл трансформации.
    /// </summary>
    /// <param name="fileName">Имя файла.</param>
    public void DeleteTransform(string fileName);
    /// <summary>
    /// Получает имена файлов из папки шаблонов.
    /// </summary>
    /// <returns></returns>
    public string[] GetTemplatesFilesNames();
    /// <summary>
    /// Получает имена файлов из папки трансформаций.
    /// </summary>
    /// <returns></returns>
    public string[] GetTransformsFilesNames();
    /// <summary>
    /// Получает путь к папке шаблонов.
    /// </summary>
    /// <returns></returns>
    public string GetTemplatesSourcePath();
    /// <summary>
    /// Получает путь к папке трансформаций.
    /// </summary>
    /// <returns></returns>
    public string GetTransformsSourcePath();
}
