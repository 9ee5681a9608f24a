/*
 * Persists a tree of folders and work items as workspace.xml under a root folder, with each work
 * item's SQL in sql/<id>.sql and one previous version in a .bak file. Loading maps elements
 * recursively, reissues ids that are missing, malformed or repeated, and drops works whose sqlFile
 * is not a bare file name. A corrupt XML file is moved aside and reported through the
 * LastLoadNotice properties. Saves write a .tmp file that then replaces or becomes the target. SQL
 * paths are built only from ids that pass IsSafeId.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;
using MelraFen.Core.Models;

namespace MelraFen.Core.Services;

public sealed class WorkspaceService : IWorkspaceService
{
    /// <summary>
    /// Written XML and SQL files carry no UTF-8 byte order mark.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);
    /// <summary>
    /// Written as the root element's version attribute. Loading does not read it back.
    /// </summary>
    private const string SchemaVersion = "1";

    private readonly string _root;

    public const string CorruptBackupKey = "Ws_Corrupt_Backup";
    /// <summary>
    /// {0} is the backup file name and {1} is the XML parser message.
    /// </summary>
    public const string CorruptBackupFallback = "workspace.xml 이 손상되어 백업했어요: {0} ({1})";

    public const string UnsafeWorkIdKey = "Ws_UnsafeId";
    /// <summary>
    /// {0} is the rejected work id. WriteSqlAsync uses this text as its ArgumentException message.
    /// </summary>
    public const string UnsafeWorkIdFallback = "안전하지 않은 작업 id: {0}";

    public WorkspaceService(string? rootOverride = null)
    {
        // rootOverride points the service at another folder. Nothing is created on disk until a
        // save.
        _root = rootOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MelraFen", "workspace");
    }

    /// <summary>
    /// 가장 최근 <see cref="LoadTreeAsync"/> 호출이 남긴 알림의 현지화 키 묶음.
    /// 손상 백업처럼 사용자에게 보여줄 사실이 있으면 세 필드가 함께 채워지고, 정상이면 모두 null.
    /// </summary>
    public string LastLoadNotice { get; private set; }

    /// <summary>
    /// Localization key paired with LastLoadNoticeArgs. LastLoadNotice holds the same message
    /// formatted with the built-in fallback text.
    /// </summary>
    public string LastLoadNoticeKey { get; private set; }

    public object[] LastLoadNoticeArgs { get; private set; }

    public string RootPath => _root;
    private string XmlPath => Path.Combine(_root, "workspace.xml");
    private string SqlDir => Path.Combine(_root, "sql");

    public Task<IReadOnlyList<WorkspaceNode>> LoadTreeAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // 이전 호출의 알림이 남아 있지 않도록 매 로드마다 초기화한다.
        LastLoadNotice = null;
        LastLoadNoticeKey = null;
        LastLoadNoticeArgs = null;

        var xmlPath = XmlPath;
        // A missing file counts as a fresh workspace and returns an empty tree with no notice.
        if (!File.Exists(xmlPath))
            return Task.FromResult<IReadOnlyList<WorkspaceNode>>(Array.Empty<WorkspaceNode>());

        XDocument doc;
        try
        {
            doc = XDocument.Parse(File.ReadAllText(xmlPath, Encoding.UTF8));
        }
        catch (XmlException ex)
        {
            // 손상된 xml 은 지우지 않고 .corrupt-<ts> 로 옮겨 보존한다.
            var ts = DateTime.Now.ToString("yyyyMMddHHmmss");
            // The timestamp is local time to the second, so two corrupt loads in the same second
            // share one backup name, and overwrite:true replaces the earlier copy.
            var backup = xmlPath + ".corrupt-" + ts;
            try
            {
                File.Copy(xmlPath, backup, overwrite: true);
                // The copy runs before the delete, so if copying fails the original stays in place
                // and the next load parses it again.
                File.Delete(xmlPath);
            }
            catch
            {
                // 백업/이동 실패는 원본을 건드리지 않고 빈 트리를 돌려준다.
            }
            // LastLoadNotice 로 사용자에게 직접 표시한다.
            var noticeKey = CorruptBackupKey;
            var noticeArgs = new object[] { Path.GetFileName(backup), ex.Message };
            LastLoadNoticeKey = noticeKey;
            LastLoadNoticeArgs = noticeArgs;
            // The notice is set even when the backup failed, and it still names the intended
            // backup file.
            LastLoadNotice = string.Format(CorruptBackupFallback, noticeArgs);
            return Task.FromResult<IReadOnlyList<WorkspaceNode>>(Array.Empty<WorkspaceNode>());
        }

        var roots = new List<WorkspaceNode>();
        // Comparison ignores case, so ids that differ only in case, such as AB12 and ab12, count
        // as duplicates.
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only the root's direct children are walked here. MapElement handles nesting and skips
        // any element other than folder or work, together with its subtree.
        if (doc.Root != null)
        {
            foreach (var el in doc.Root.Elements())
            {
                var node = MapElement(el, seenIds);
                if (node != null) roots.Add(node);
            }
        }
        return Task.FromResult<IReadOnlyList<WorkspaceNode>>(roots);
    }

    public Task SaveTreeAsync(IReadOnlyList<WorkspaceNode> roots, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        Directory.CreateDirectory(_root);

        var doc = new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            new XElement("workspace",
                new XAttribute("version", SchemaVersion),
                (roots ?? Array.Empty<WorkspaceNode>()).Select(ToElement)));

        var xmlPath = XmlPath;
        var tmp = xmlPath + ".tmp";
        var settings = new XmlWriterSettings { Indent = true, Encoding = Utf8NoBom, OmitXmlDeclaration = false };
        // The writer must be disposed before the replace so the .tmp file is flushed and closed.
        using (var writer = XmlWriter.Create(tmp, settings))
        {
            doc.Save(writer);
        }

        // Because only a finished temp file replaces the target, a failure while writing leaves
        // the previous workspace.xml as it was. No backup of the XML is kept.
        if (File.Exists(xmlPath))
            File.Replace(tmp, xmlPath, null);
        else
            File.Move(tmp, xmlPath);
        return Task.CompletedTask;
    }

    public Task<string> ReadSqlAsync(string workId, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var path = SqlPathFor(workId);
        if (path == null || !File.Exists(path))
            return Task.FromResult("");
        return Task.FromResult(File.ReadAllText(path, Encoding.UTF8));
    }

    public Task WriteSqlAsync(string workId, string sql, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // An id that fails IsSafeId is rejected before anything is written to disk.
        var path = SqlPathFor(workId)
                   ?? throw new ArgumentException(string.Format(UnsafeWorkIdFallback, workId), nameof(workId));

        Directory.CreateDirectory(SqlDir);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, sql ?? "", Utf8NoBom);
        // File.Replace moves the current SQL to <id>.sql.bak, so one previous version is kept per
        // work item.
        if (File.Exists(path))
            File.Replace(tmp, path, BakPathFor(workId));
        else
            File.Move(tmp, path);
        return Task.CompletedTask;
    }

    public bool HasPreviousSql(string workId)
    {
        var bak = BakPathFor(workId);
        return bak != null && File.Exists(bak);
    }

    public async Task<bool> RestorePreviousSqlAsync(string workId, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var bak = BakPathFor(workId);
        if (bak == null || !File.Exists(bak))
            return false;
        var previous = File.ReadAllText(bak, Encoding.UTF8);
        // Going through WriteSqlAsync swaps the files rather than copying: with B current and A in
        // the backup, a restore leaves A current and B in the backup, so a second call undoes the
        // first.
        await WriteSqlAsync(workId, previous, ct).ConfigureAwait(false);
        return true;
    }

    public Task DeleteSqlAsync(string workId, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var path = SqlPathFor(workId);
        // Both the SQL file and its backup are removed. Missing files and ids that fail IsSafeId
        // are ignored.
        if (path != null && File.Exists(path))
            File.Delete(path);
        var bak = BakPathFor(workId);
        if (bak != null && File.Exists(bak))
            File.Delete(bak);
        return Task.CompletedTask;
    }

    /// <summary>XDocument 요소 하나를 WorkspaceNode 로 재귀 매핑한다.</summary>
    private WorkspaceNode? MapElement(XElement el, HashSet<string> seenIds)
    {
        var tag = el.Name.LocalName;
        var isFolder = string.Equals(tag, "folder", StringComparison.OrdinalIgnoreCase);
        var isWork = string.Equals(tag, "work", StringComparison.OrdinalIgnoreCase);
        if (!isFolder && !isWork) return null;

        var node = new WorkspaceNode();

        var id = (string?)el.Attribute("id");
        // HashSet.Add returns false for an id already seen, which sends duplicates to the reissue
        // branch too. A GUID in "N" format is 32 hex digits, so it always passes IsSafeId.
        if (string.IsNullOrWhiteSpace(id) || !IsSafeId(id) || !seenIds.Add(id))
        {
            // 누락된 id 는 새로 발급한다. 깨져 있거나 중복이면 새로 발급해 안전성을 확보한다.
            id = Guid.NewGuid().ToString("N");
        }

        // 재생성·중복 id 도 반드시 추적에 등록해 워크스페이스 내 전역 유일성을 지킨다.
        seenIds.Add(id);
        node.Id = id;
        node.Note = (string?)el.Attribute("note") ?? "";
        // A missing or unparsable date becomes default(DateTime).
        node.Created = ParseDate(el.Attribute("created"));
        node.Modified = ParseDate(el.Attribute("modified"));

        if (isFolder)
        {
            node.Kind = WorkspaceNodeKind.Folder;
            node.Name = (string?)el.Attribute("name") ?? "";
            foreach (var child in el.Elements())
            {
                var c = MapElement(child, seenIds);
                if (c != null) node.Children.Add(c);
            }
        }
        else
        {
            node.Kind = WorkspaceNodeKind.Work;
            // Folders take their label from name and works from title, matching what ToElement
            // writes.
            node.Name = (string?)el.Attribute("title") ?? "";
            var sqlFile = (string?)el.Attribute("sqlFile");
            // A dropped work keeps its id in seenIds, so no later node can take that id.
            if (!IsSingleSegment(sqlFile))
            {
                // sqlFile 이 안전한 단일 파일명이 아니면 작업을 버린다.
                return null;
            }
            node.SqlFile = sqlFile;
        }
        return node;
    }

    private static XElement ToElement(WorkspaceNode node)
    {
        if (node.Kind == WorkspaceNodeKind.Folder)
        {
            // Dates use the "o" round-trip format, which ParseDate reads back with RoundtripKind
            // so the DateTimeKind is kept.
            return new XElement("folder",
                new XAttribute("id", node.Id),
                new XAttribute("name", node.Name ?? ""),
                new XAttribute("note", node.Note ?? ""),
                new XAttribute("created", node.Created.ToString("o")),
                new XAttribute("modified", node.Modified.ToString("o")),
                node.Children.Select(ToElement));
        }
        // A work without SqlFile is written with <id>.sql. SqlPathFor builds SQL paths from the
        // id, not from this attribute.
        return new XElement("work",
            new XAttribute("id", node.Id),
            new XAttribute("title", node.Name ?? ""),
            new XAttribute("note", node.Note ?? ""),
            new XAttribute("sqlFile", node.SqlFile ?? node.Id + ".sql"),
            new XAttribute("created", node.Created.ToString("o")),
            new XAttribute("modified", node.Modified.ToString("o")));
    }

    private static bool IsSafeId(string id)
    {
        // Accepts 1 to 64 characters, each a hyphen or a char.IsLetterOrDigit character, which
        // includes non-ASCII letters and digits. Dots, slashes and underscores fail, so an id
        // cannot form a path outside the sql folder.
        if (string.IsNullOrEmpty(id) || id.Length > 64) return false;
        foreach (var ch in id)
        {
            if (!char.IsLetterOrDigit(ch) && ch != '-') return false;
        }
        return true;
    }

    private static bool IsSingleSegment(string? sqlFile)
    {
        // For example, "query.sql" passes, while "../x.sql", "a/b.sql" and "a..b.sql" fail; the
        // last fails because ".." is rejected anywhere, even inside a name.
        if (string.IsNullOrWhiteSpace(sqlFile)) return false;
        if (sqlFile.Contains('/') || sqlFile.Contains('\\')) return false;
        if (sqlFile.Contains("..")) return false;
        if (sqlFile.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
        // 경로 구분자가 하나도 없을 때만 단일 파일명으로 인정된다.
        return sqlFile == Path.GetFileName(sqlFile);
    }

    private string? SqlPathFor(string workId)
    {
        if (!IsSafeId(workId))
            return null;
        // For example, id 3f2a maps to <root>/sql/3f2a.sql, and BakPathFor adds .bak to that path.
        return Path.Combine(SqlDir, workId + ".sql");
    }

    private string? BakPathFor(string workId)
    {
        var path = SqlPathFor(workId);
        return path == null ? null : path + ".bak";
    }

    private static DateTime ParseDate(XAttribute? attr)
        => attr == null || !DateTime.TryParse(attr.Value, null,
            System.Globalization.DateTimeStyles.RoundtripKind, out var dt)
            ? default
            : dt;
}
