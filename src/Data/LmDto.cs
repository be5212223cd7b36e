/*
 * Plain data carriers for a page link and title, a from-to URL route pair, and a permission result
 * with body.
 */
namespace Messenger.Data;

public class SiteMap
{
    public string Url { get; set; }
    public string Title { get; set; }
}

public class RoutConfig
{
    public string FromUrl { get; set; }
    public string ToUrl { get; set; }
}

public class FilePermissionDto
{
    public bool HasPermission { get; set; }
    public string Body { get; set; }
}
