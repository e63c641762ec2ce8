/*
 * Stores and serves template (.xsl) and transform (.xml) files in the two folders named in
 * TransformOptions. Each operation on a single file builds its path through CombineWithinBase, so
 * a client-supplied name that resolves outside the folder is rejected with ArgumentException.
 * Listing returns bare file names filtered by extension.
 */
using MQTransformAPI.Options;

namespace MQTransformAPI.Services;

public class SourcesStorageService : ISourcesStorageService
{
    private readonly TransformOptions _transformOptions;

    public SourcesStorageService(TransformOptions transformOptions)
    {
        _transformOptions = transformOptions;
    }

    public async Task CreateOrRewriteTemplateAsync(string fileName, Stream stream)
    {
        // Case-insensitive, so "A.XSL" is accepted; the extension check runs before the path
        // check.
        bool isXsl = string.Equals(Path.GetExtension(fileName), ".xsl", StringComparison.OrdinalIgnoreCase);
        if (!isXsl)
        {
            throw new ArgumentException("Only .xsl files has been accepted", fileName);
        }

        string path = CombineWithinBase(GetTemplatesSourcePath(), fileName);
        // FileMode.Create truncates an existing file, which is how a rewrite replaces it.
        using (var fileStream = new FileStream(path, FileMode.Create, FileAccess.Write))
        {
            await stream.CopyToAsync(fileStream);
        }
    }

    public async Task CreateOrRewriteTransformAsync(string fileName, Stream stream)
    {
        bool isXml = string.Equals(Path.GetExtension(fileName), ".xml", StringComparison.OrdinalIgnoreCase);
        if (!isXml)
        {
            throw new ArgumentException("Only .xml files has been accepted", fileName);
        }

        string path = CombineWithinBase(GetTransformsSourcePath(), fileName);
        using (var fileStream = new FileStream(path, FileMode.Create, FileAccess.Write))
        {
            await stream.CopyToAsync(fileStream);
        }
    }

    public async Task<string> GetTemplateAsStringAsync(string fileName)
    {
        // Reading checks no extension, so any file inside the folder can be returned.
        string path = CombineWithinBase(GetTemplatesSourcePath(), fileName);

        using var reader = new StreamReader(path);
        return await reader.ReadToEndAsync();
    }

    public async Task<string> GetTransformAsStringAsync(string fileName)
    {
        string path = CombineWithinBase(GetTransformsSourcePath(), fileName);

        using var reader = new StreamReader(path);
        return await reader.ReadToEndAsync();
    }

    public void DeleteTemplate(string fileName)
    {
        string path = CombineWithinBase(GetTemplatesSourcePath(), fileName);
        // The existence check turns a missing file into FileNotFoundException instead of a silent
        // no-op.
        if (File.Exists(path))
        {
            File.Delete(path);
        }
        else
        {
            throw new FileNotFoundException();
        }
    }

    public void DeleteTransform(string fileName)
    {
        string path = CombineWithinBase(GetTransformsSourcePath(), fileName);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
        else
        {
            throw new FileNotFoundException();
        }
    }

    public string[] GetTemplatesFilesNames()
    {
        string[] filePaths = Directory.GetFiles(GetTemplatesSourcePath(), "*.xsl");
        return filePaths.Select(filePath => Path.GetFileName(filePath)).ToArray();
    }

    public string[] GetTransformsFilesNames()
    {
        string[] filePaths = Directory.GetFiles(GetTransformsSourcePath(), "*.xml");
        return filePaths.Select(filePath => Path.GetFileName(filePath)).ToArray();
    }

    public string GetTemplatesSourcePath()
    {
        return _transformOptions.TemplatesSourcePath;
    }

    public string GetTransformsSourcePath()
    {
        return _transformOptions.TransformsSourcePath;
    }

    /// <summary>
    /// Resolves fileName against the folder and requires the result to start with the folder path
    /// plus a separator. For a folder at /app/templates, "a.xsl" gives /app/templates/a.xsl, while
    /// "../x.xsl" gives /app/x.xsl and is rejected. An absolute fileName replaces the base in
    /// Path.Combine and passes only if it lies inside the folder. An empty name resolves to the
    /// folder itself, which lacks the trailing separator and is rejected.
    /// </summary>
    private static string CombineWithinBase(string basePath, string fileName)
    {
        string baseFullPath = Path.GetFullPath(basePath);
        string prefix = Path.EndsInDirectorySeparator(baseFullPath) ? baseFullPath : baseFullPath + Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(Path.Combine(baseFullPath, fileName));
        if (!fullPath.StartsWith(prefix, StringComparison.Ordinal))
        {
            throw new ArgumentException("File name must refer to a file inside the source folder", fileName);
        }

        return fullPath;
    }
}
