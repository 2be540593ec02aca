/*
 * Finds, in a command already split into words, the words that a program will read as shell code,
 * program code, a remote command line or make input, and reports each as a Reading with its word
 * indexes and a hint for the user. Find hands the words to Read, which normalizes the program name
 * and dispatches on it. Shells go through ParseShell, and interpreters, awk, sed and make through
 * Scan and their own readers. Wrappers and launchers such as env, sudo, docker or find call Read
 * again where their inner command starts, until a nesting depth past eight. Scan is the shared
 * option reader, driven by a Grammar record naming which option letters and long names take code,
 * a value or the rest of their word. StdinReader and Splitter walk the same wrappers to name a
 * program taking code from standard input or xargs splitting it, while PosixCommands and
 * CmdCommands cut a raw shell line into ShellCommand records, the POSIX one read twice through
 * PosixParser.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace LanteZo.Core.Tools;

/// <summary>Finds where a command line hands words to a program that reads them as code or as another command line.</summary>
internal static class CommandReaders
{
    /// <summary>Programs whose arguments are a command line to a shell.</summary>
    internal static readonly HashSet<string> Shells = new(StringComparer.OrdinalIgnoreCase)
    {
        "cmd", "powershell", "pwsh", "bash", "sh", "zsh", "dash", "ksh", "fish", "wsl", "csh", "tcsh", "ash", "mksh", "busybox", "yash",
    };

    /// <summary>
    /// The Way strings are the advice a Reading carries in its Way field; they are text for the
    /// user and the code never parses them. Readers that need wording of their own pass a literal
    /// instead.
    /// </summary>
    private const string PlainWay = "Only plain names can go there.";

    private const string CodeWay = "Pass the name as an argument of its own, after the code.";

    private const string RemoteWay = "The remote shell parses that line again in either mode: only plain names can go there.";

    private const string PowerShellWay = "Put the command in a script and run it with -File, which passes names to it as they are.";

    private const string ProgramWay = "Pass the name as an argument instead: no name can go into the code a program runs.";

    /// <summary>
    /// Shells whose options ParseShell reads. Names arrive lowercased and stripped of .exe or .com
    /// by Normalize, so the patterns match case-sensitively, and the anchors keep a longer name
    /// that merely starts with bash from counting.
    /// </summary>
    private static readonly Regex ShellName = new(@"^(sh|bash|rbash|zsh|dash|ksh|ksh93|mksh|lksh|oksh|loksh|pdksh|ash|yash|posh|csh|tcsh)$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches versioned names too: python3.12 is python, then 3 through \d*, then .12 through
    /// (\.\d+)*; pythonw, pypy3 and ipython3 match, and py and pyw stand alone.
    /// </summary>
    private static readonly Regex PythonName = new(@"^(py|pyw|python\d*(\.\d+)*w?|pypy\d*(\.\d+)*|ipython\d*)$", RegexOptions.CultureInvariant);

    private static readonly Regex PerlName = new(@"^perl\d*(\.\d+)*$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The optional j or truffle prefix lets jruby and truffleruby through, each with an optional
    /// version such as ruby3.2.
    /// </summary>
    private static readonly Regex RubyName = new(@"^(j|truffle)?ruby\d*(\.\d+)*$", RegexOptions.CultureInvariant);

    /// <summary>
    /// node and nodejs take trailing digits only, as in node18; bun matches only as itself.
    /// </summary>
    private static readonly Regex NodeName = new(@"^(node|nodejs)\d*$|^bun$", RegexOptions.CultureInvariant);

    private static readonly Regex PhpName = new(@"^php\d*(\.\d+)*(-cli)?$", RegexOptions.CultureInvariant);

    private static readonly Regex LuaName = new(@"^(lua\d*(\.\d+)*|luajit)$", RegexOptions.CultureInvariant);

    private static readonly Regex JuliaName = new(@"^julia\d*(\.\d+)*$", RegexOptions.CultureInvariant);

    private static readonly Regex AwkName = new(@"^(awk|gawk|mawk|nawk|goawk|original-awk|bwk-awk)$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches sed and gsed; BSD or GNU option rules are chosen in ReadSed by the running operating
    /// system, not by the name.
    /// </summary>
    private static readonly Regex SedName = new(@"^g?sed$", RegexOptions.CultureInvariant);

    private static readonly Regex MakeName = new(@"^(make|gmake|bmake|pmake|mingw32-make)$", RegexOptions.CultureInvariant);

    // A shell's variable assignment before a command.
    private static readonly Regex Assignment = new(@"^[A-Za-z_][A-Za-z0-9_]*\+?=", RegexOptions.CultureInvariant);

    // A makefile variable assignment, with any of make's assignment operators.
    private static readonly Regex MakeAssignment = new(@"^[^\s=:+?!#$()]+\s*(:{1,3}|\+|\?|!)?=", RegexOptions.CultureInvariant);

    /// <summary>A program that reads code from an option.</summary>
    private sealed record Interpreter(Grammar Grammar, string Way, bool Quoted = false);

    /// <summary>How a program's options are read: which letters take code, a value or the rest of their word.</summary>
    private sealed record Grammar(string Code = "", string Values = "", string Rest = "", string Digits = "", string Stop = "", string RestCode = "",
        string? Flags = null, string[]? CodeLong = null, string[]? ValueLong = null, string[]? LongFlags = null, string[]? FlagPrefixes = null,
        string[]? EndLong = null, bool CodeEnds = false, bool NoAttached = false, bool Plus = false, bool Permute = false);

    /// <summary>Where a program reads from, and what the user is told to do instead.</summary>
    internal sealed record Reading(string Name, Kind Kind, IReadOnlyList<int> Words, bool Escapes, string Way, string Forbidden = "", bool Quoted = false);

    /// <summary>What a reading's words are to the program.</summary>
    internal enum Kind
    {
        /// <summary>
        /// Words read as a local shell or cmd.exe command line, such as the text after sh -c, cmd,
        /// eval or sudo -s.
        /// </summary>
        CommandLine,
        /// <summary>
        /// Words ssh, rsh or autossh send to the remote side, which parses them again there.
        /// </summary>
        Remote,
        /// <summary>
        /// Words an interpreter, awk, sed, deno eval or make --eval runs as program text.
        /// </summary>
        Code,
        /// <summary>
        /// make's targets and variable assignments, which make expands.
        /// </summary>
        Make,
        /// <summary>
        /// A process substitution given as a script, whose output the program runs.
        /// </summary>
        Program,
    }

    /// <summary>A shell's options: where its code starts, its script, and whether it reads standard input.</summary>
    private sealed record ShellParse(SortedSet<int> Code, int Script, bool Stdin);

    /// <summary>
    /// A grammar with no option letters or names. Its Flags is null, so no unknown option is taken
    /// to own the next word, and Scan just steps over every dash word and stops at the first
    /// operand or after --.
    /// </summary>
    private static readonly Grammar Plain = new();

    private static readonly Grammar ShellOptions = new(Values: "oO", ValueLong: ["--rcfile", "--init-file"], Plus: true);

    /// <summary>
    /// -c and -C, and --command and --init-command, carry fish code; Read and StdinReader both scan
    /// with this grammar.
    /// </summary>
    private static readonly Grammar Fish = new(Code: "cC", Values: "dofp", CodeLong: ["--command", "--init-command"],
        ValueLong: ["--debug", "--debug-output", "--features", "--profile", "--profile-startup", "--debug-stack-frames"]);

    /// <summary>
    /// -m is a Stop letter: the module name ends the options, so python3 -m http.server 8000 puts
    /// the operands at 8000. CodeEnds makes the word after -c the last one read as an option. Flags
    /// lists the known letters, so an unknown letter ending its word may own the next word as a
    /// value.
    /// </summary>
    private static readonly Grammar Python = new(Code: "c", Values: "WX", Stop: "m", Flags: "bBdEhiIOPqsSuvVxR?0123456789.:-",
        ValueLong: ["--check-hash-based-pycs"], LongFlags: ["--help", "--version", "--help-env", "--help-xoptions", "--help-all"], CodeEnds: true);

    /// <summary>
    /// Rest letters keep the rest of their word, as in -i.bak; -0 and -l take octal digits; and -F,
    /// -M and -m count only attached text as code, so -MPOSIX reports its own word while a bare -M
    /// reports nothing.
    /// </summary>
    private static readonly Grammar Perl = new(Code: "eE", Values: "I", Rest: "ixdDCV", Digits: "0l", RestCode: "FMm",
        Flags: "acfhnpsStTuUvwWX");

    /// <summary>
    /// The long options that take a value or stand alone are listed so that any other long option
    /// is unknown, and an unknown one without = may own the next word.
    /// </summary>
    private static readonly Grammar Ruby = new(Code: "e", Values: "rICEFX", Rest: "xiTKW", Digits: "0", Flags: "acdhlnpsSUvwy",
        ValueLong: ["--enable", "--disable", "--encoding", "--external-encoding",
            "--internal-encoding", "--dump", "--backtrace-limit", "--crash-report", "--parser"],
        LongFlags: ["--verbose", "--version", "--help", "--copyright", "--yjit", "--jit", "--rjit"]);

    /// <summary>
    /// NoAttached reads each letter of a cluster on its own and never takes the rest of the word as
    /// a value, so in node -pe x both p and e point at x, which is recorded once. FlagPrefixes make
    /// whole families such as --no-* and --trace-* count as flags without listing each.
    /// </summary>
    private static readonly Grammar Node = new(Code: "ep", Values: "rC", Flags: "cihv",
        CodeLong: ["--eval", "--print"],
        ValueLong: ["--require", "--import", "--loader", "--experimental-loader", "--conditions", "--title", "--input-type", "--env-file",
            "--env-file-if-exists", "--icu-data-dir", "--openssl-config", "--redirect-warnings", "--diagnostic-dir", "--report-dir",
            "--report-directory", "--report-filename", "--report-signal", "--secure-heap", "--secure-heap-min", "--test-reporter", "--test-reporter-destination",
            "--test-name-pattern", "--test-skip-pattern", "--test-concurrency", "--test-timeout", "--test-shard", "--watch-path", "--disable-warning",
            "--localstorage-file", "--experimental-config-file", "--heapsnapshot-signal", "--cpu-prof-dir", "--cpu-prof-name", "--heap-prof-dir",
            "--heap-prof-name", "--dns-result-order", "--unhandled-rejections", "--max-http-header-size", "--trace-event-categories", "--trace-event-file-pattern",
            "--tls-cipher-list", "--tls-keylog", "--snapshot-blob", "--inspect-port", "--debug-port", "--run", "--experimental-policy", "--policy-integrity",
            "--v8-pool-size", "--stack-trace-limit", "--inspect-publish-uid"],
        LongFlags: ["--help", "--version", "--check", "--interactive", "--inspect", "--inspect-brk", "--inspect-wait", "--watch",
            "--watch-preserve-output", "--test", "--test-only", "--abort-on-uncaught-exception", "--preserve-symlinks", "--preserve-symlinks-main",
            "--pending-deprecation", "--throw-deprecation", "--jitless", "--expose-gc", "--frozen-intrinsics", "--zero-fill-buffers", "--use-openssl-ca",
            "--use-bundled-ca", "--insecure-http-parser", "--force-fips", "--enable-fips", "--cpu-prof", "--heap-prof",
            "--prof", "--prof-process",
            "--completion-bash", "--v8-options", "--build-snapshot"],
        FlagPrefixes: ["--no-", "--experimental-", "--harmony", "--trace-", "--report-on", "--report-compact", "--report-uncaught"], NoAttached: true);

    /// <summary>
    /// -r, -B, -R and -E and their long forms carry code; the reflection options such as --rf take
    /// a name as a value.
    /// </summary>
    private static readonly Grammar Php = new(Code: "rBRE", Values: "cdfFtzS", Flags: "aCehHilmnqsvw",
        CodeLong: ["--run", "--process-begin", "--process-code", "--process-end"],
        ValueLong: ["--php-ini", "--define", "--file", "--process-file", "--docroot", "--zend-extension", "--server", "--rf", "--rc", "--re", "--rz", "--ri",
            "--rfunction", "--rclass", "--rextension", "--rzendextension", "--rextinfo"],
        LongFlags: ["--ini", "--info", "--modules", "--version", "--help", "--syntax-check",
            "--no-php-ini", "--no-chdir", "--interactive", "--hide-args", "--strip", "--no-header"]);

    private static readonly Grammar Lua = new(Code: "e", Values: "lj", Rest: "O", Flags: "ivEWb");

    private static readonly Grammar Osascript = new(Code: "e", Values: "ls", Flags: "i");

    /// <summary>
    /// Permute lets options follow operands, and --args, an EndLong word, ends the options at once:
    /// Scan returns the index after it, or the first operand seen before it.
    /// </summary>
    private static readonly Grammar RLanguage = new(Code: "e", Values: "fdg", Flags: "qs",
        LongFlags: ["--vanilla", "--slave", "--no-save", "--save", "--no-environ", "--no-site-file", "--no-init-file", "--restore", "--no-restore",
            "--no-restore-data", "--no-restore-history", "--quiet", "--silent", "--verbose", "--version", "--help", "--interactive",
            "--no-echo", "--no-readline"], EndLong: ["--args"], Permute: true);

    /// <summary>
    /// An empty Flags string makes every letter but e unknown, so a lone unknown letter at the end
    /// of its word may own the next word when a later -e follows.
    /// </summary>
    private static readonly Grammar Rscript = new(Code: "e", Flags: "", LongFlags: ["--verbose", "--version", "--help"]);

    private static readonly Grammar Julia = new(Code: "eE", Values: "LJCptH", Rest: "Og", Flags: "iqvh",
        CodeLong: ["--eval", "--print"], ValueLong: ["--load", "--sysimage", "--cpu-target", "--procs", "--threads", "--machine-file", "--home"]);

    /// <summary>
    /// Has no code letters: it is used only after deno eval, where Scan stops at the first operand
    /// and that operand is the code.
    /// </summary>
    private static readonly Grammar Deno = new(Values: "c", ValueLong: ["--ext", "--import-map", "--config", "--log-level", "--v8-flags", "--seed", "--env-file",
        "--location", "--cert", "--lock"]);

    /// <summary>
    /// -e and --source carry program text; -f, -E and --file name program files, which ReadAwk uses
    /// to decide that the operands are input files.
    /// </summary>
    private static readonly Grammar Awk = new(Code: "e", Values: "FvfiElW", Rest: "dDLop", CodeLong: ["--source"], ValueLong: ["--field-separator", "--assign", "--file",
        "--include", "--load", "--exec"]);

    /// <summary>
    /// Every listed letter takes a value, so Scan stops at the host; ReadRemote treats the words
    /// after the host as the remote command.
    /// </summary>
    private static readonly Grammar Ssh = new(Values: "BbcDEeFIiJLlmOoPpQRSWw");

    /// <summary>
    /// autossh takes ssh's options plus -M, which also takes a value.
    /// </summary>
    private static readonly Grammar Autossh = Ssh with { Values = Ssh.Values + "M" };

    private static readonly Grammar Rsh = new(Values: "l");

    /// <summary>
    /// -S and --split-string carry a string that ReadEnv splits into words and reads as a command
    /// of its own.
    /// </summary>
    private static readonly Grammar Env = new(Code: "S", Values: "uC", CodeLong: ["--split-string"], ValueLong: ["--unset", "--chdir"]);

    /// <summary>
    /// Letters without a value, such as -s, -i and -e, are not listed; ReadSudo finds them in the
    /// flags set Scan fills.
    /// </summary>
    private static readonly Grammar Sudo = new(Values: "aCcDghpRrtTUu", ValueLong: ["--close-from", "--chdir", "--chroot", "--group", "--host",
        "--prompt", "--role", "--type", "--command-timeout", "--other-user", "--user", "--auth-type", "--login-class"]);

    /// <summary>
    /// -c and -C and their long forms carry the command line su hands to a shell.
    /// </summary>
    private static readonly Grammar Su = new(Code: "cC", Values: "sgGw", CodeLong: ["--command", "--session-command"], ValueLong: ["--shell", "--group", "--supp-group",
        "--whitelist-environment"], Permute: true);

    /// <summary>
    /// -c and --command carry the command script runs through a shell; -t keeps the rest of its
    /// word.
    /// </summary>
    private static readonly Grammar ScriptLinux = new(Code: "c", Values: "EIOBTmo", Rest: "t",
        CodeLong: ["--command"], ValueLong: ["--echo", "--log-in", "--log-out", "--log-io", "--log-timing", "--logging-format", "--output-limit"], Permute: true);

    /// <summary>
    /// -F and -t take values; the output file and then the command follow as operands.
    /// </summary>
    private static readonly Grammar ScriptBsd = new(Values: "Ft");

    /// <summary>
    /// Scan stops at the lock file, and Read looks at the word after it.
    /// </summary>
    private static readonly Grammar Flock = new(Values: "wE", ValueLong: ["--wait", "--timeout", "--conflict-exit-code"]);

    /// <summary>
    /// -x is not listed, so it counts as a plain flag, which shows up in the flags set Read checks.
    /// </summary>
    private static readonly Grammar Watch = new(Values: "nq", Rest: "d", ValueLong: ["--interval", "--equexit"]);

    /// <summary>
    /// Options before the subcommand; exec's own options come from DockerExec.
    /// </summary>
    private static readonly Grammar DockerGlobal = new(Values: "Hcl", ValueLong: ["--host", "--context", "--config", "--log-level", "--tlscacert", "--tlscert", "--tlskey"]);

    /// <summary>
    /// After exec's options the first operand is the container, except with -l or --latest, which
    /// Read detects through the flags set and HasLong.
    /// </summary>
    private static readonly Grammar DockerExec = new(Values: "euw", ValueLong: ["--env", "--env-file", "--user", "--workdir", "--detach-keys", "--preserve-fds"]);

    /// <summary>
    /// -E and --eval carry makefile code. ReadMake scans one option at a time in a two-word window,
    /// so the grammar only ever sees that window.
    /// </summary>
    private static readonly Grammar Make = new(Code: "E", Values: "CfIoW", CodeLong: ["--eval"], ValueLong: ["--directory", "--file", "--makefile", "--include-dir",
        "--old-file", "--assume-old", "--what-if", "--new-file", "--assume-new"], Permute: true);

    /// <summary>A program that runs another command after its own options and <c>Positionals</c> operands.</summary>
    private sealed record Wrapper(Grammar Grammar, int Positionals = 0);

    /// <summary>
    /// Keyed by normalized name: Read, StdinReader and Splitter skip a wrapper's options with its
    /// grammar, then its Positionals operands, and read the command from there. For timeout -s KILL
    /// 5 python3 -c x, Scan takes KILL as -s's value and stops at 5, and one positional moves on to
    /// python3.
    /// </summary>
    private static readonly Dictionary<string, Wrapper> Wrappers = new(StringComparer.Ordinal)
    {
        ["nice"] = new(new(Values: "n", ValueLong: ["--adjustment"])),
        ["nohup"] = new(Plain),
        ["time"] = new(new(Values: "fo", ValueLong: ["--format", "--output"])),
        ["timeout"] = new(new(Values: "ks", ValueLong: ["--kill-after", "--signal"]), Positionals: 1),
        ["ionice"] = new(new(Values: "cnpPu", ValueLong: ["--class", "--classdata", "--pid", "--pgid", "--uid"])),
        // chrt takes its priority positionally, hence the one operand.
        ["chrt"] = new(new(Values: "TPD", ValueLong: ["--sched-runtime", "--sched-period", "--sched-deadline"]), Positionals: 1),
        ["taskset"] = new(Plain, Positionals: 1),
        ["stdbuf"] = new(new(Values: "ioe", ValueLong: ["--input", "--output", "--error"])),
        ["xargs"] = new(new(Values: "adEILnPs", Rest: "eil", ValueLong: ["--arg-file", "--delimiter", "--max-lines", "--max-args",
            "--max-procs", "--max-chars", "--process-slot-var"])),
        ["unbuffer"] = new(Plain),
        ["caffeinate"] = new(new(Values: "tw")),
        ["setsid"] = new(Plain),
        ["chroot"] = new(new(ValueLong: ["--userspec", "--groups"]), Positionals: 1),
        ["doas"] = new(new(Values: "Cu")),
        ["pkexec"] = new(new(ValueLong: ["--user"])),
        ["sshpass"] = new(new(Values: "fdpP")),
        ["strace"] = new(new(Values: "abeEIoOpPsSuUX", ValueLong: ["--output", "--trace", "--signal", "--status", "--attach", "--user", "--env",
            "--string-limit", "--columns", "--decode-fds", "--trace-path"])),
        ["ltrace"] = new(new(Values: "aAeFlnopsuwx", ValueLong: ["--output", "--library", "--indent", "--align"])),
        ["valgrind"] = new(Plain),
        ["xvfb-run"] = new(new(Values: "efnpsw", ValueLong: ["--error-file", "--auth-file", "--server-num", "--xauth-protocol", "--server-args", "--wait"])),
        ["unshare"] = new(new(Values: "SGRw", ValueLong: ["--setuid", "--setgid", "--root", "--wd", "--map-user", "--map-group", "--propagation", "--kill-child"])),
        ["nsenter"] = new(new(Values: "tSG", Rest: "rw", ValueLong: ["--target", "--setuid", "--setgid"])),
        ["firejail"] = new(Plain),
        ["systemd-run"] = new(new(Values: "pEuMH", ValueLong: ["--property", "--setenv", "--unit", "--machine", "--host", "--description", "--slice",
            "--working-directory", "--uid", "--gid", "--nice", "--on-active", "--on-boot", "--on-calendar", "--timer-property", "--path-property",
            "--socket-property", "--service-type"])),
        ["torsocks"] = new(new(Values: "uapP")),
        ["proxychains"] = new(new(Values: "f")),
        ["proxychains4"] = new(new(Values: "f")),
        ["catchsegv"] = new(Plain),
        ["exec"] = new(new(Values: "a")),
        ["command"] = new(Plain),
        ["builtin"] = new(Plain),
    };

    /// <summary>Reserved words of a POSIX shell, which stand before a command rather than being one.</summary>
    private static readonly HashSet<string> PosixKeywords = new(StringComparer.Ordinal)
    {
        "if", "then", "else", "elif", "fi", "do", "done", "while", "until", "!", "{", "}", "case", "esac", "for", "select", "in", "function", "coproc",
    };

    /// <summary>The readings of the command in <paramref name="words"/> from <paramref name="start"/> to <paramref name="end"/>.</summary>
    internal static List<Reading> Find(string program, IReadOnlyList<string> words, int start, int end, bool shellMode)
    {
        // end is clamped to the word count, so a caller may pass an end past the last word; the
        // search starts at depth zero with the given program name.
        var found = new List<Reading>();
        Read(found, program, words, start, Math.Min(end, words.Count), shellMode, 0);
        return found;
    }

    /// <summary>Whether a word assigns a make variable.</summary>
    internal static bool IsMakeAssignment(string word) => MakeAssignment.IsMatch(word);

    /// <summary>A program that runs its code through an interpreter, with the way to say so.</summary>
    private static Interpreter? InterpreterOf(string name)
        => PythonName.IsMatch(name) ? new(Python, CodeWay)
            : PerlName.IsMatch(name) ? new(Perl, "Pass the name as an argument of its own, after the code. In Perl code a name must also stand inside quotes, since a bare one such as qx:id: runs a program.", Quoted: true)
            : RubyName.IsMatch(name) ? new(Ruby, CodeWay)
            : NodeName.IsMatch(name) ? new(Node, CodeWay)
            : PhpName.IsMatch(name) ? new(Php, CodeWay)
            : LuaName.IsMatch(name) ? new(Lua, "Only plain names can go there: lua runs an argument after its code as a script.")
            : name == "osascript" ? new(Osascript, CodeWay)
            : name == "rscript" ? new(Rscript, "Pass the name as an argument after the code, and read it with commandArgs(trailingOnly = TRUE).")
            : name == "r" ? new(RLanguage, "Pass the name after --args, and read it with commandArgs(trailingOnly = TRUE).")
            : JuliaName.IsMatch(name) ? new(Julia, CodeWay)
            : null;

    /// <summary>Adds the readings of the command at <paramref name="start"/>, or of <paramref name="program"/> when one is given.</summary>
    private static void Read(List<Reading> found, string program, IReadOnlyList<string> words, int start, int end, bool shellMode, int depth)
    {
        // An empty or inverted range reads nothing; wrappers with nothing after their options end
        // here.
        if (start >= end) return;
        // Past eight levels of nested wrappers the rest of the command is reported whole as a
        // command line with the plain-names advice, instead of being followed further.
        if (depth > 8)
        {
            found.Add(new(words[start], Kind.CommandLine, Range(start, end), Escapes: true, PlainWay));
            return;
        }

        // A non-empty program replaces the word at start as the name to match, while the arguments
        // still begin at start + 1; nested calls pass an empty program so the word itself is used.
        string called = program.Length > 0 ? program : words[start];
        // A name with a brace in it, such as find's {} placeholder, is not matched against any
        // program, and nothing is reported.
        if (called.Contains('{')) return;
        // Trailing slashes and backslashes are trimmed first, so a path such as /usr/bin/python3
        // gives its last segment; a word made only of separators gives an empty name and reads
        // nothing.
        string name = Path.GetFileName(called.TrimEnd('/', '\\'));
        if (name.Length == 0) return;
        // Matching uses the bare name, while readings report name as written, so PYTHON3.EXE
        // matches the python pattern but is shown as typed.
        string bare = Normalize(name);
        int argsStart = start + 1;

        // With -c code, the shell's code words are reported; without code, only a script given as
        // a process substitution is reported. The shell's other arguments are not examined in
        // either case.
        if (ShellName.IsMatch(bare))
        {
            ShellParse shell = ParseShell(bare, words, argsStart, end);
            if (shell.Code.Count > 0)
            {
                found.Add(new(name, Kind.CommandLine, [.. shell.Code], Escapes: true, ShellWay(name, bare, shellMode)));
            }
            else if (shell.Script >= 0 && words[shell.Script].StartsWith("<(", StringComparison.Ordinal))
            {
                // A process substitution as the script runs whatever it prints.
                found.Add(new(name, Kind.Program, new[] { shell.Script }, Escapes: true, ProgramWay));
            }
            return;
        }

        // Interpreters report each code word once, Distinct removing repeats; with no code,
        // endOfCode is the first operand, the script, which counts only when it is a process
        // substitution.
        if (InterpreterOf(bare) is { } interpreter)
        {
            var code = new List<int>();
            int endOfCode = Scan(words, argsStart, end, interpreter.Grammar, code);
            if (code.Count > 0)
            {
                found.Add(new(name, Kind.Code, [.. code.Distinct()], Escapes: true, interpreter.Way, Quoted: interpreter.Quoted));
            }
            else if (endOfCode < end && words[endOfCode].StartsWith("<(", StringComparison.Ordinal))
            {
                // `python3 <(printf …)` runs whatever the pipeline prints as its script.
                found.Add(new(name, Kind.Program, new[] { endOfCode }, Escapes: true, ProgramWay));
            }
            return;
        }

        // awk, sed and make each have a reader of their own, since their code can sit in an
        // operand as well as in an option.
        if (AwkName.IsMatch(bare)) { ReadAwk(found, name, words, argsStart, end); return; }
        if (SedName.IsMatch(bare)) { ReadSed(found, name, words, argsStart, end); return; }
        if (MakeName.IsMatch(bare)) { ReadMake(found, name, words, argsStart, end); return; }

        // For nice -n 5 python3 -c x, Scan takes 5 as -n's value and stops at python3, and with no
        // positionals Read starts there one level deeper.
        if (Wrappers.TryGetValue(bare, out Wrapper? wrapper))
        {
            Read(found, "", words, Scan(words, argsStart, end, wrapper.Grammar) + wrapper.Positionals, end, shellMode, depth + 1);
            return;
        }

        switch (bare)
        {
            // fish reports only -c and -C code here; a fish script or standard input is left to
            // StdinReader.
            case "fish":
                {
                    var code = new List<int>();
                    Scan(words, argsStart, end, Fish, code);
                    if (code.Count > 0) found.Add(new(name, Kind.CommandLine, [.. code.Distinct()], Escapes: true, ShellWay(name, bare, shellMode)));
                    break;
                }
            // cmd reads everything after its name as one command line, switches included, with
            // Escapes false; the advice depends on whether the line already runs through the
            // shell.
            case "cmd":
                found.Add(new(name, Kind.CommandLine, Range(argsStart, end), Escapes: false,
                    shellMode ? "The line already runs through cmd.exe: write the command without \"cmd /c\"."
                        : "Write the command without \"cmd /c\" and tick \"Run through the shell\", which quotes names for cmd.exe."));
                break;
            // pwsh and powershell share ReadPowerShell; core marks pwsh, which treats a first bare
            // argument differently.
            case "pwsh":
            case "powershell":
                ReadPowerShell(found, name, core: bare == "pwsh", words, argsStart, end);
                break;
            case "wsl":
                ReadWsl(found, name, words, argsStart, end, shellMode, depth);
                break;
            // ssh, rsh and autossh share ReadRemote, which picks the grammar by the bare name.
            case "ssh":
                ReadRemote(found, name, bare, words, argsStart, end);
                break;
            case "rsh":
                ReadRemote(found, name, bare, words, argsStart, end);
                break;
            case "autossh":
                ReadRemote(found, name, bare, words, argsStart, end);
                break;
            // The applet name sits at argsStart, so Read treats it as the program at the next
            // depth.
            case "busybox":
                // Applets run the same argument words a single program does.
                Read(found, "", words, argsStart, end, shellMode, depth + 1);
                break;
            case "env":
                ReadEnv(found, name, words, argsStart, end, shellMode, depth);
                break;
            case "sudo":
                ReadSudo(found, name, words, argsStart, end, shellMode, depth);
                break;
            // Each option is scanned on its own with at most one following word, so -c is found
            // wherever it stands among user names and other operands, and -- is skipped rather
            // than ending the search. For su root -c 'id' the code word is 'id'.
            case "runuser":
            case "su":
                {
                    var code = new List<int>();
                    for (int i = argsStart; i < end; i++)
                    {
                        if (words[i] == "--") continue;
                        if (OptionLike(words[i])) Scan(words, i, Math.Min(end, i + 2), Su, code);
                    }
                    if (code.Count > 0) found.Add(new(name, Kind.CommandLine, [.. code.Distinct()], Escapes: true, PlainWay));
                    break;
                }
            // On macOS and FreeBSD, Scan stops at the output file and the command starts one word
            // later; elsewhere only -c or --command text is reported.
            case "script":
                if (OperatingSystem.IsMacOS() || OperatingSystem.IsFreeBSD())
                {
                    // BSD's script takes its output file, then the command itself.
                    Read(found, "", words, Scan(words, argsStart, end, ScriptBsd) + 1, end, shellMode, depth + 1);
                }
                else
                {
                    var code = new List<int>();
                    Scan(words, argsStart, end, ScriptLinux, code);
                    if (code.Count > 0) found.Add(new(name, Kind.CommandLine, [.. code.Distinct()], Escapes: true, PlainWay));
                }
                break;
            // The word after flock's options is the lock file. After it, -c or --command hands the
            // next word to a shell, and anything else is the command itself: flock lockfile -c
            // 'make x' reports 'make x', while flock lockfile make x resumes Read at make.
            case "flock":
                {
                    int i = Scan(words, argsStart, end, Flock) + 1;
                    bool named = i < end && words[i] is "-c" or "--command";
                    if (named)
                    {
                        if (i + 1 < end) found.Add(new(name, Kind.CommandLine, new[] { i + 1 }, Escapes: true,
                            "Give the command after the lock file without -c, so flock runs it without a shell."));
                    }
                    else
                    {
                        Read(found, "", words, i, end, shellMode, depth + 1);
                    }
                    break;
                }
            // sg takes an optional -, then the group, then an optional -c; every word after that
            // is reported as one command line, so sg staff -c 'id' reports 'id'.
            case "sg":
                {
                    int i = argsStart;
                    if (i < end && words[i] == "-") i++;
                    i++;        // the group
                    if (i < end && words[i] == "-c") i++;
                    if (i < end) found.Add(new(name, Kind.CommandLine, Range(i, end), Escapes: true, PlainWay));
                    break;
                }
            // Every short letter lands in values, so -x counts even inside a cluster such as -tx.
            // With -x or --exec, Read follows the words as a direct command; otherwise they are
            // reported whole. Nothing is reported when no command follows.
            case "watch":
                {
                    var values = new HashSet<char>();
                    int i = Scan(words, argsStart, end, Watch, flags: values);
                    if (i >= end) break;
                    if (values.Contains('x') || HasLong(Between(words, argsStart, i), "--exec"))
                    {
                        Read(found, "", words, i, end, shellMode, depth + 1);     // exec mode: runs the command directly
                        break;
                    }
                    // Without -x, watch runs its words through sh -c.
                    found.Add(new(name, Kind.CommandLine, Range(i, end), Escapes: true,
                        "Run it with watch -x, which runs the command without a shell."));
                    break;
                }
            case "find":
                {
                    // Each -exec runs the command up to the semicolon, or the plus after {}, ending it.
                    for (int i = argsStart; i < end; i++)
                    {
                        string word = words[i];
                        if (word is not ("-exec" or "-execdir" or "-ok" or "-okdir")) continue;
                        // A closing + counts only right after {}, so a + elsewhere stays part of
                        // the command, and with no terminator the command runs to end. i then
                        // jumps to the terminator, and the loop looks for the next -exec past it.
                        int close = i + 1;
                        while (close < end && words[close] is not (";" or "\\;") && (words[close] != "+" || words[close - 1] != "{}")) close++;
                        Read(found, "", words, i + 1, close, shellMode, depth + 1);
                        i = close;
                    }
                    break;
                }
            case "sem":
            case "parallel":
                {
                    // The command before ::: runs through a shell, with the arguments after it quoted.
                    int i = argsStart;
                    while (i < end && words[i] is not ("::::" or ":::" or "::::+" or ":::+")) i++;
                    // With no ::: separator of any of the four kinds, the reading runs from the
                    // first argument to the end of the command.
                    found.Add(new(name, Kind.CommandLine, Range(argsStart, i), Escapes: true, "Put names after :::, where parallel quotes them."));
                    break;
                }
            // Global options come first, then an optional container word, then exec; any other
            // subcommand reads nothing. For docker exec -it box sh -c x, i and t take no value, so
            // Scan stops at box and Read starts at sh; with -l or --latest there is no container
            // word to skip.
            case "nerdctl":
            case "docker":
            case "podman":
                {
                    int i = Scan(words, argsStart, end, DockerGlobal, code: null);
                    if (i < end && words[i] == "container") i++;        // docker container exec
                    if (i >= end || words[i] != "exec") break;
                    var values = new HashSet<char>();
                    int command = Scan(words, i + 1, end, DockerExec, flags: values);
                    bool latest = values.Contains('l') || HasLong(Between(words, i + 1, command), "--latest");
                    Read(found, "", words, latest ? command : command + 1, end, shellMode, depth + 1);
                    break;
                }
            // Once an exec word has been seen, the first -- after it starts the command; a --
            // before exec, or no exec at all, reads nothing.
            case "kubectl":
            case "oc":
                {
                    bool seenExec = false;
                    int i = argsStart;
                    // exec runs the command after its --.
                    while (i < end)
                    {
                        if (words[i] == "exec") seenExec = true;
                        else if (seenExec && words[i] == "--")
                        {
                            Read(found, "", words, i + 1, end, shellMode, depth + 1);
                            break;
                        }
                        i++;
                    }
                    break;
                }
            // Switches start with /, and only the first other word, the command string, is
            // reported, with Escapes false.
            case "runas":
                {
                    int i = argsStart;
                    while (i < end && words[i].StartsWith('/')) i++;
                    if (i < end) found.Add(new(name, Kind.CommandLine, [i], Escapes: false, PlainWay));
                    break;
                }
            // Scan skips eval's own options, such as --ext ts, and the first operand left is the
            // code.
            case "deno":
                if (argsStart < end && words[argsStart] == "eval")
                {
                    int code = Scan(words, argsStart + 1, end, Deno);
                    if (code < end) found.Add(new(name, Kind.Code, [code], Escapes: true, PlainWay));
                }
                break;
            // eval runs its arguments as a new command line, so each argument is reported.
            case "eval":
                found.Add(new(name, Kind.CommandLine, Range(argsStart, end), Escapes: true, "Write the command without eval."));
                break;
            case "trap":
                {
                    // The first operand is the action, run as a command line.
                    int action = Scan(words, argsStart, end, Plain);
                    // Scan with Plain skips leading options and --, so in trap 'rm x' EXIT only
                    // 'rm x' is reported.
                    if (action < end) found.Add(new(name, Kind.CommandLine, [action], Escapes: true, PlainWay));
                    break;
                }
            // Like cmd, call reports every following word as one command line with Escapes false.
            case "call":
                found.Add(new(name, Kind.CommandLine, Range(argsStart, end), Escapes: false,
                    "Write the command without call."));
                break;
            // Up to two operands are read, each as the start of a command running to the end, so
            // for start "title" prog args both "title" and prog are tried.
            case "start":
                {
                    // Skips switches, and the values of those that take one.
                    int operands = 0;
                    for (int i = argsStart; i < end && operands < 2; i++)
                    {
                        if (words[i].StartsWith('/'))
                        {
                            string switchName = words[i].ToLowerInvariant();
                            if (switchName is "/d" or "/node" or "/affinity" or "/machine") i++;
                            continue;
                        }

                        operands++;
                        Read(found, "", words, i, end, shellMode, depth + 1);
                    }
                    break;
                }
        }
    }

    /// <summary>Where a POSIX shell's <c>-c</c> code starts, or its script when it has none.</summary>
    private static ShellParse ParseShell(string name, IReadOnlyList<string> words, int args, int end)
    {
        // On Windows a ~ right after bash is skipped before options are read, so bash ~ -c x still
        // finds x.
        if (OperatingSystem.IsWindows() && name == "bash" && args < end && words[args] == "~") args++;
        var code = new SortedSet<int>();
        int script = -1;
        bool stdin = false;
        // Options are read in two passes that differ only in -o: in the first, each o or O takes
        // the next word; in the second, o takes it only when it ends its word, and stops the
        // letters of that word either way. Code from either pass is kept, and the script comes
        // from the first pass that finds one without code.
        foreach (bool powershell in new[] { false, true })
        {
            int i = args;
            int codeAt = -1;
            bool hasCode = false;
            while (i < end)
            {
                string word = words[i];
                // --, - and + end the options and are skipped, so the next word is the script or
                // the code.
                if (word is "--" or "-" or "+") { i++; break; }     // the script, or standard input
                // Long options take no value except --rcfile and --init-file, which skip their
                // file name when one follows.
                if (word.StartsWith("--", StringComparison.Ordinal)) { i += word is "--rcfile" or "--init-file" && i + 1 < end ? 2 : 1; continue; }
                // The first word that is not an option ends the scan; a lone - or + was handled
                // above.
                if (word.Length < 2 || word[0] is not ('+' or '-')) break;
                int valued = 0;
                bool isCode = false;
                for (int j = 1; j < word.Length; j++)
                {
                    char flag = word[j];
                    if (flag == 'c') isCode = true;
                    else if (flag == 's') stdin = true;     // reads its commands from standard input
                    else if (flag is 'O' or 'o')
                    {
                        if (powershell && flag == 'o')
                        {
                            if (j + 1 != word.Length) break;
                            valued++;
                            break;
                        }
                        valued++;
                    }
                }
                // Values are taken in the order their letters appear, and codeAt marks the word
                // after the first -c group's values. For sh -oc errexit 'cmd' n, o takes errexit
                // and c points at 'cmd'.
                int next = Math.Min(end, i + 1 + valued);
                if (isCode) { hasCode = true; if (codeAt < 0) codeAt = next; }
                i = next;
            }
            // Both the first operand and the word after the first -c are recorded, and the sorted
            // set merges them when they agree: sh -c -e 'cmd' records -e as well as 'cmd'.
            if (hasCode)
            {
                if (i < end) code.Add(i);
                if (codeAt >= 0 && codeAt < end) code.Add(codeAt);
            }
            else if (script < 0 && i < end)
            {
                script = i;
            }
        }
        // A script index is returned only when no code was found; otherwise it is -1.
        return new(code, code.Count > 0 ? -1 : script, stdin);
    }

    /// <summary>What a shell's user is told instead of <c>-c</c>.</summary>
    private static string ShellWay(string called, string name, bool shellMode)
    {
        // The shorter advice goes to Windows and to shells other than sh, dash, ash and posh; for
        // those four the user may also drop the -c wrapper, named with the call as written.
        if (OperatingSystem.IsWindows() || name is not ("sh" or "dash" or "ash" or "posh"))
            return "Pass names as arguments after the code instead.";
        return shellMode
            ? "Pass names as arguments after the code instead, or write the command without \"" + called + " -c\"."
            : "Pass names as arguments after the code instead, or write the command without \"" + called + " -c\" and tick \"Run through the shell\", which quotes names for /bin/sh.";
    }

    /// <summary>Whether PowerShell reads an argument as a parameter: a dash of any kind, or / on Windows. A lone dash is not one.</summary>
    private static bool PowerShellParameterStart(string word)
        => word.Length > 1 && (word[0] == '-' || word[0] is '–' or '—' or '―' || OperatingSystem.IsWindows() && word[0] == '/');

    /// <summary>The parameter name of a PowerShell argument, past its prefix and in lower case.</summary>
    private static string PowerShellKey(string word) => word.TrimStart('-', '/', '–', '—', '―').ToLowerInvariant();

    /// <summary>The arguments PowerShell runs as code, up to <c>-File</c> or the end of its parameters.</summary>
    private static void ReadPowerShell(List<Reading> found, string called, bool core, IReadOnlyList<string> words, int i, int end)
    {
        // Parameters are walked in order until one decides the matter. A word that is not a
        // parameter ends the walk, and only powershell, not pwsh, reports it and everything after
        // it as a command.
        while (i < end)
        {
            string word = words[i];
            if (!PowerShellParameterStart(word))
            {
                if (!core) found.Add(new Reading(called, Kind.CommandLine, Range(i, end), Escapes: false, PowerShellWay));
                break;
            }
            // F skips a switch and V a parameter with its value; -File stops with nothing
            // reported; -EncodedCommand reports its value and goes on; -CommandWithArgs reports
            // its value and stops; -Command reports every word after it; an unknown parameter
            // reports itself and everything after.
            switch (PowerShellParameter(PowerShellKey(word)))
            {
                case 'F':
                    i++;
                    break;
                case 'V':
                    i += 2;
                    break;
                case 'f':
                    return;
                case 'e':
                    if (i + 1 < end) found.Add(new Reading(called, Kind.CommandLine, new[] { i + 1 }, Escapes: false, PowerShellWay));
                    i += 2;
                    break;
                case 'a':
                    if (i + 1 < end) found.Add(new Reading(called, Kind.CommandLine, new[] { i + 1 }, Escapes: false, PowerShellWay));
                    return;
                case 'c':
                    found.Add(new Reading(called, Kind.CommandLine, Range(i + 1, end), Escapes: false, PowerShellWay));
                    return;
                default:
                    found.Add(new Reading(called, Kind.CommandLine, Range(i, end), Escapes: false, PowerShellWay));
                    return;
            }
        }
    }

    /// <summary>How PowerShell reads one parameter, by name or abbreviation: <c>F</c> a switch, <c>V</c> one taking a value,
    /// <c>f</c> -File, <c>c</c> -Command, <c>e</c> -EncodedCommand, <c>a</c> -CommandWithArgs, <c>u</c> unknown.</summary>
    private static char PowerShellParameter(string key)
    {
        // Is accepts key when it starts name and is at least as long as shortest, so noni matches
        // noninteractive while no matches nothing. Checks run in order and the first match wins:
        // co gives -Command, since configurationname needs config, ec gives -EncodedCommand, and
        // encodeda gives -EncodedArguments.
        bool Is(string b, string name, string shortest) => b.Length >= shortest.Length && name.StartsWith(b, StringComparison.Ordinal);
        if (Is(key, "help", "h") || key == "?") return 'F';
        if (Is(key, "login", "l") || Is(key, "noexit", "noe") || Is(key, "noprofile", "nop") || Is(key, "nologo", "nol") ||
            Is(key, "noninteractive", "noni") || Is(key, "socketservermode", "so") || Is(key, "servermode", "s") ||
            Is(key, "namedpipeservermode", "nam") || Is(key, "sshservermode", "sshs") || key == "noprofileloadtime" || Is(key, "interactive", "i"))
            return 'F';
        if (key == "configurationfile" || Is(key, "configurationname", "config") || Is(key, "custompipename", "cus")) return 'V';
        if (key == "commandwithargs" || key == "cwa") return 'a';
        if (Is(key, "command", "c")) return 'c';
        if (Is(key, "windowstyle", "w")) return 'V';
        if (Is(key, "file", "f")) return 'f';
        if (Is(key, "executionpolicy", "ex") || key == "ep") return 'V';
        if (Is(key, "encodedcommand", "e") || key == "ec") return 'e';
        if (Is(key, "encodedarguments", "encodeda") || key == "ea") return 'V';
        if (Is(key, "settingsfile", "settings")) return 'V';
        if (key == "sta" || key == "mta") return 'F';
        if (Is(key, "inputformat", "in") || key == "if" || Is(key, "outputformat", "o") || key == "of") return 'V';
        if (Is(key, "workingdirectory", "wo") || key == "wd" || Is(key, "version", "v") || Is(key, "psconsolefile", "psc")) return 'V';
        return 'u';
    }

    /// <summary>Whether PowerShell, run that way, reads its commands from standard input.</summary>
    private static bool PowerShellReadsInput(bool core, IReadOnlyList<string> words, int i, int end)
    {
        // Walks parameters as ReadPowerShell does; reaching the end with only switches and values
        // means no command was given, which counts as reading standard input.
        while (i < end)
        {
            string word = words[i];
            // A lone - is not a parameter, so it lands here; only pwsh reads it as standard input.
            if (!PowerShellParameterStart(word)) return core && word == "-";
            switch (PowerShellParameter(PowerShellKey(word)))
            {
                case 'F':
                    i++;
                    break;
                case 'V':
                case 'e':
                    i += 2;
                    break;
                case 'c':
                case 'f':
                    // -Command or -File followed by - reads standard input; any other value does
                    // not.
                    return i + 1 < end && words[i + 1] == "-";
                default:
                    // An unknown parameter, or -CommandWithArgs, answers no.
                    return false;
            }
        }
        return true;
    }

    /// <summary><c>wsl</c>'s command: after <c>-e</c> it runs directly, otherwise through the distribution's shell.</summary>
    private static void ReadWsl(List<Reading> found, string called, IReadOnlyList<string> words, int i, int end, bool shellMode, int depth)
    {
        // Words before the command are wsl's own options. -e, --exec and --shell-type none run the
        // rest directly, so Read follows it one level deeper; -- or the first plain word hands the
        // rest to the distribution's shell, and it is reported whole.
        const string Way = "Run it with \"wsl --exec\", which passes names to the program as they are.";
        while (i < end)
        {
            string word = words[i];
            switch (word)
            {
                case "-e":
                case "--exec":
                    Read(found, "", words, i + 1, end, shellMode, depth + 1);
                    return;
                case "--":
                    if (i + 1 < end) found.Add(new Reading(called, Kind.CommandLine, Range(i + 1, end), Escapes: true, Way));
                    return;
                // This guarded case comes before the plain --shell-type case, so only the value
                // none runs the command directly; any other type skips its value like the options
                // below.
                case "--shell-type" when i + 1 < end && words[i + 1].Equals("none", StringComparison.OrdinalIgnoreCase):
                    Read(found, "", words, i + 2, end, shellMode, depth + 1);
                    return;
                case "-d":
                case "-u":
                case "--user":
                case "--distribution":
                case "--distribution-id":
                case "--cd":
                case "--shell-type":
                    i += 2;
                    break;
                case "--system":
                    i++;
                    break;
                default:
                    // Any other long option, and -l, -s, -t or -v, runs nothing, so the walk stops
                    // without a reading; remaining dash words are skipped one at a time.
                    if (word.StartsWith("--", StringComparison.Ordinal) || word is "-l" or "-s" or "-t" or "-v") return;   // modes that run nothing
                    if (word.Length > 1 && word[0] == '-') { i++; continue; }
                    found.Add(new Reading(called, Kind.CommandLine, Range(i, end), Escapes: true, Way));
                    return;
            }
        }
    }

    private static void ReadRemote(List<Reading> found, string called, string name, IReadOnlyList<string> words, int args, int end)
    {
        // command is the index where Scan stops, the host: for ssh -p 22 host ls x, -p takes 22
        // and command points at host, so the remote reading covers ls and x.
        int command = Scan(words, args, end, RemoteGrammar(name));
        var head = new List<int>();
        // Option words before the host that mention command, such as the value in -o
        // ProxyCommand=…, are reported as local command lines; the match ignores case and looks
        // anywhere in the word.
        for (int i = args; i < Math.Min(command, end); i++)
        {
            if (words[i].Contains("command", StringComparison.OrdinalIgnoreCase)) head.Add(i);
        }
        if (head.Count > 0) found.Add(new(called, Kind.CommandLine, head, Escapes: true, PlainWay));
        // With nothing after the host there is no remote command to report.
        if (command + 1 < end) found.Add(new(called, Kind.Remote, Range(command + 1, end), Escapes: true, RemoteWay));
    }

    /// <summary>The options of a remote shell program.</summary>
    private static Grammar RemoteGrammar(string name) => name == "rsh" ? Rsh : name == "autossh" ? Autossh : Ssh;

    /// <summary>Reads the arguments after <c>env</c>, whose <c>-S</c>/<c>--split-string</c> string is split into words
    /// and read again as a command of its own.</summary>
    private static void ReadEnv(List<Reading> found, string called, IReadOnlyList<string> words, int i, int end, bool shellMode, int depth)
    {
        // Each pass scans env's options from i, and only the first -S string found is used; its
        // text is what Scan collected, the part after -S or = when attached.
        while (true)
        {
            var code = new List<int>();
            var scanned = new List<string>();
            i = Scan(words, i, end, Env, code, textCode: scanned);
            if (code.Count > 0)
            {
                // argument is the -S value's word: the word after -S, or the -S word itself when
                // the string is attached.
                int argument = code[0];
                found.Add(new(called, Kind.CommandLine, new[] { argument }, Escapes: true, "Pass names as arguments of their own, after the -S string."));

                // The string's words, then the words after it, are read again; their readings point at the -S argument.
                var rereadWords = new List<string>(SplitWords(scanned[0]));
                // Each split word maps back to the -S argument and each later word to its own
                // index. For env -S 'python3 -c x' f, rereadWords is python3, -c, x, f and map is 2, 2,
                // 2, 3.
                var map = Enumerable.Repeat(argument, rereadWords.Count).ToList();
                for (int j = argument + 1; j < end; j++) { rereadWords.Add(words[j]); map.Add(j); }
                var nested = new List<Reading>();
                // The nested call reads the split words from index 0 at one more depth, so a -S
                // inside the string is expanded in turn.
                ReadEnv(nested, called, rereadWords, 0, rereadWords.Count, shellMode, depth + 1);
                foreach (var reading in nested)
                {
                    // Nested indexes point into the split list; map turns them back into this
                    // command's indexes, and Distinct merges the split words that all map to the
                    // -S argument.
                    found.Add(reading with { Words = reading.Words.Select(w => map[w]).Distinct().ToArray() });
                }
                break;
            }

            // A lone - is env's own argument; it is skipped and the options scanned again after
            // it.
            if (i < end && words[i] == "-") { i++; continue; }
            while (i < end && Assignment.IsMatch(words[i])) i++;
            // After the options, a lone - and the NAME=value words, Read continues at the command
            // one level deeper; with no words left it reads nothing.
            Read(found, "", words, i, end, shellMode, depth + 1);
            break;
        }
    }

    /// <summary><c>sudo</c> runs its command, through a shell with <c>-s</c> or <c>-i</c>, and edits files with <c>-e</c>.</summary>
    private static void ReadSudo(List<Reading> found, string called, IReadOnlyList<string> words, int args, int end, bool shellMode, int depth)
    {
        // values holds every short letter Scan saw, so -s, -i and -e count inside clusters such as
        // -su.
        var values = new HashSet<char>();
        int command = Scan(words, args, end, Sudo, flags: values);
        var options = Between(words, args, command);
        // With -e or --edit sudo edits files, so nothing is read as a command.
        if (values.Contains('e') || HasLong(options, "--edit")) return;
        while (command < end && Assignment.IsMatch(words[command])) command++;
        // Assignments after the options are skipped; if only options and assignments remain, there
        // is no command.
        if (command >= end) return;
        if (values.Contains('s') || values.Contains('i') || HasLong(options, "--shell") || HasLong(options, "--login"))
        {
            // -s and -i run the command through a shell.
            found.Add(new(called, Kind.CommandLine, Range(command, end), Escapes: true, "Run the command without -s or -i, so sudo runs it without a shell."));
            return;
        }
        // Without a shell option the command runs directly, and Read follows it one level deeper.
        Read(found, "", words, command, end, shellMode, depth + 1);
    }

    /// <summary>An awk program: the first operand, unless a program file is named, and <c>-e</c>, <c>--source</c> and <c>-W source</c> text.</summary>
    private static void ReadAwk(List<Reading> found, string called, IReadOnlyList<string> words, int args, int end)
    {
        var readings = new List<int>();
        var flags = new HashSet<char>();
        // Scan gathers -e and --source text into readings, every short letter into flags, and
        // returns the first operand.
        int lastOperand = Scan(words, args, end, Awk, readings, flags);

        // With a program file named, the operands are input files, not code.
        bool fromFile = flags.Contains('f') || flags.Contains('E') || Between(words, args, lastOperand).Any(w =>
            w.StartsWith("--", StringComparison.Ordinal) && (Prefix(w, "--file") || Prefix(w, "--exec")));
        // The -W options are read here by hand: -W source=… or -Wsource=… is code, and -W exec or
        // -W file names a program file. Keys match as prefixes of two letters or more, so -W so=…
        // counts as source.
        for (int i = args; i < lastOperand; i++)
        {
            string word = words[i];
            int name = word == "-W" ? i + 1 : word.StartsWith("-W", StringComparison.Ordinal) ? i : -1;
            if (name < 0 || name >= end) continue;
            string argument = name != i ? words[name] : word[2..];
            string key = argument.Split('=')[0];
            if (key.Length >= 2 && "source".StartsWith(key, StringComparison.Ordinal)) readings.Add(name);
            else if (key.Length >= 2 && ("exec".StartsWith(key, StringComparison.Ordinal) || "file".StartsWith(key, StringComparison.Ordinal))) fromFile = true;
        }
        // Only with no program file and no inline text is the first operand the program: in awk
        // '{print $1}' f, the reading is '{print $1}'.
        if (!fromFile && readings.Count == 0 && lastOperand < end) readings.Add(lastOperand);

        if (readings.Count > 0) found.Add(new(called, Kind.Code, [.. readings.Distinct()], Escapes: true,
            "Pass the name as an operand and take it from ARGV in the program, as in BEGIN { f = ARGV[1]; delete ARGV[1] }."));
    }

    /// <summary>A sed script: the first operand, unless <c>-e</c> or <c>-f</c> gives one, and each <c>-e</c> expression.</summary>
    private static void ReadSed(List<Reading> found, string called, IReadOnlyList<string> words, int args, int end)
    {
        // bsd is chosen by the running system and changes how -i and -I take their suffix.
        bool bsd = OperatingSystem.IsMacOS() || OperatingSystem.IsFreeBSD();
        var readings = new List<int>();
        bool inline = false;
        int operand = -1;
        for (int i = args; i < end; i++)
        {
            string word = words[i];
            // After --, the next word is the script unless one was already seen; the scan stops
            // either way.
            if (word == "--") { if (operand >= 0 || i + 1 >= end) break; operand = i + 1; break; }
            if (word.StartsWith("--", StringComparison.Ordinal))
            {
                // Long options may be abbreviated as Prefix allows and take their value after = or
                // as the next word; --expression is code, --file makes the operands plain input,
                // and --line-length skips its value.
                int equals = word.IndexOf('=');
                string key = equals < 0 ? word : word[..equals];
                if (Prefix(key, "--expression"))
                {
                    inline = true;
                    if (equals >= 0) readings.Add(i);
                    else if (i + 1 < end) readings.Add(++i);
                }
                else if (Prefix(key, "--file")) { inline = true; if (equals < 0) i++; }
                else if (Prefix(key, "--line-length") && equals < 0) i++;
                continue;
            }
            // The first non-option word is the script candidate; later ones are input files.
            if (word.Length < 2 || word[0] != '-') { if (operand < 0) operand = i; continue; }       // a script
            // Letters of a cluster are read in turn; -e takes the rest of its word, or else the
            // next word, as code, so -ne s/a/b/ reports s/a/b/ while -es/a/b/ reports its own
            // word.
            for (int j = 1; j < word.Length; j++)
            {
                char flag = word[j];
                bool more = j + 1 < word.Length;
                if (flag == 'e')
                {
                    inline = true;
                    if (more) { readings.Add(i); break; }
                    if (i + 1 >= end) break;
                    readings.Add(++i);
                    break;
                }
                // -f and -l take a value, attached or next, and on BSD so do -i and -I; sed -i ''
                // s/x/y/ f on BSD reports both '' and s/x/y/.
                if (flag is 'f' or 'l' || bsd && flag is 'I' or 'i')
                {
                    if (flag == 'f') inline = true;     // a script file
                    if (more || i + 1 >= end) break;
                    if (flag is 'I' or 'i') readings.Add(i + 1);   // BSD's -i and -I take their suffix as the next word
                    i++;
                    break;
                }
                if (flag == 'i') break;     // takes the attached suffix
            }
        }
        // The operand is the script only when no -e, --expression, -f or --file supplied one.
        if (!inline && operand >= 0) readings.Add(operand);
        if (readings.Count > 0) found.Add(new(called, Kind.Code, [.. readings.Distinct()], Escapes: true,
            "Only plain names can go into a sed script.", Forbidden: "/"));
    }

    /// <summary>make's targets and variable assignments, which make expands, and its <c>--eval</c> text, which it runs as makefile code.</summary>
    private static void ReadMake(List<Reading> found, string called, IReadOnlyList<string> words, int args, int end)
    {
        // code collects -E and --eval text; other collects the targets and assignments make
        // expands.
        var code = new List<int>();
        var other = new List<int>();
        for (int i = args; i < end; i++)
        {
            string word = words[i];
            // After --, every remaining word is a target or assignment.
            if (word == "--") { for (i++; i < end; i++) other.Add(i); break; }
            if (!OptionLike(word)) other.Add(i);     // a target or a macro assignment
            else
            {
                // A numeric word after -j or -l is their count, skipped so it is not taken for a
                // target: make -j 4 all reports only all.
                if (word is "-j" or "-l" && i + 1 < end && words[i + 1].Length > 0 && words[i + 1].All(c => char.IsAsciiDigit(c) || c == '.')) { i++; continue; }
                // Other options are scanned one at a time in a two-word window, and the loop
                // resumes at the word before where Scan stopped, since its own increment follows.
                // For make -C dir all, -C takes dir and the loop goes on at all.
                int option = Scan(words, i, Math.Min(end, i + 2), Make, code);
                i = Math.Max(i, option - 1);
            }
        }
        // Make readings have Escapes false; their advice warns about $ in names.
        if (other.Count > 0) found.Add(new Reading(called, Kind.Make, other, Escapes: false, "Names with '$' cannot go into a make variable."));
        if (code.Count > 0) found.Add(new Reading(called, Kind.Code, [.. code.Distinct()], Escapes: true, "Only plain names can go into make's --eval text."));
    }

    /// <summary>Reads a program's options from <paramref name="start"/> and returns where its operands start, collecting
    /// the words that carry code in <paramref name="code"/> and their text in <paramref name="textCode"/>.</summary>
    private static int Scan(IReadOnlyList<string> words, int start, int end, Grammar g, List<int>? code = null, HashSet<char>? flags = null, List<string>? textCode = null)
    {
        // mayHaveValue records that the last option was unknown and may own the next word; restAt
        // is the first operand of a permuting grammar, returned instead of the stopping point.
        bool mayHaveValue = false;
        int restAt = -1;
        while (start < end)
        {
            string word = words[start];
            // -- or an EndLong word ends the options: the operands start after it, or at the first
            // operand already passed.
            if (word == "--" || Has(g.EndLong, word))
            {
                return restAt < 0 ? start + 1 : restAt;
            }

            // A + option, where the grammar takes one.
            bool plus = g.Plus && word.Length > 1 && word[0] == '+';
            // A lone -, and any word not starting with - (or with + where the grammar allows), is
            // an operand.
            if (!plus && (word.Length < 2 || word[0] != '-'))
            {
                // A permuting grammar reads options after operands too; its operands start at the first one.
                if (g.Permute)
                {
                    if (restAt < 0) restAt = start;
                    start++;
                    continue;
                }

                // After an unknown option the word may be its value, when a code option still follows.
                if (mayHaveValue && LaterCode(words, start + 1, end, g)) { mayHaveValue = false; start++; continue; }
                // This lets python3 -Q new -c x skip new, since Q is unknown and ends its word and
                // a -c follows; without the later -c, new would be the script and Scan would stop
                // there.
                return start;
            }
            // The chance of owning a value lasts only for the word right after the unknown option.
            mayHaveValue = false;

            // A long option's name is the part before =; continuesNext says whether a value may be
            // the next word.
            if (!plus && word[1] == '-')
            {
                int equals = word.IndexOf('=');
                string key = equals < 0 ? word : word[..equals];
                bool continuesNext = equals < 0 && start + 1 < end;
                switch (LongKind(g, key))
                {
                    // A code option's text is after = or in the next word, which is taken even if
                    // it starts with a dash. With CodeEnds, as for python, the options end right
                    // after it.
                    case 'c':
                        if (equals >= 0) { code?.Add(start); textCode?.Add(word[(equals + 1)..]); }
                        else if (continuesNext) { start++; code?.Add(start); textCode?.Add(words[start]); }
                        start++;
                        if (g.CodeEnds) return restAt < 0 ? start : restAt;
                        continue;
                    // A value option takes the next word only when that word does not look like an
                    // option, so --require -e x still reads -e.
                    case 'v': start += continuesNext && !OptionLike(words[start + 1]) ? 2 : 1; continue;
                    case 'f': start++; continue;
                    // An unknown long option without = may own the next word, but only in grammars
                    // with a Flags list.
                    default: mayHaveValue = equals < 0 && g.Flags != null; start++; continue;
                }
            }

            // next is where the following word starts; letters that take the next word move it to
            // start + 2.
            int next = start + 1;
            for (int k = 1; k < word.Length; k++)
            {
                char flag = word[k];
                // Every letter read goes into flags, the set ReadSudo, ReadAwk and several Read
                // cases check.
                flags?.Add(flag);
                // attached means more of the word follows this letter and the grammar lets values
                // attach.
                bool attached = k + 1 < word.Length && !g.NoAttached;
                // Attached text makes the word itself the code word; otherwise the next word is,
                // taken once per cluster thanks to the next guard. In perl -le 'print 1', l takes
                // no digits and e ends the word, so 'print 1' is the code.
                if (g.Code.Contains(flag))
                {
                    if (attached) { code?.Add(start); textCode?.Add(word[(k + 1)..]); }
                    else if (start + 1 < end && next < start + 2) { code?.Add(start + 1); textCode?.Add(words[start + 1]); next = start + 2; }
                    if (g.CodeEnds) return restAt < 0 ? next : restAt;
                    // The rest of the word belonged to the code letter, unless NoAttached reads
                    // every letter on its own.
                    if (!g.NoAttached) break;
                }
                else if (g.RestCode.Contains(flag))
                {
                    // A RestCode letter with nothing after it records nothing.
                    if (k + 1 >= word.Length) break;
                    code?.Add(start);
                    textCode?.Add(word[(k + 1)..]);
                    break;
                }
                else if (g.Stop.Contains(flag))
                {
                    // A Stop letter ends the options: with its value attached, or with no word
                    // after it, the operands start at the next word; otherwise its value is
                    // skipped too.
                    return restAt < 0 ? (attached || start + 1 >= end ? start + 1 : start + 2) : restAt;
                }
                else if (g.Values.Contains(flag))
                {
                    // A value letter takes the next word only when it stands last in its word and
                    // the next word does not look like an option.
                    if (!attached && start + 1 < end && !OptionLike(words[start + 1])) next = Math.Max(next, start + 2);
                    if (!g.NoAttached) break;
                }
                else if (g.Rest.Contains(flag))
                {
                    // A Rest letter owns the rest of its word, so the cluster ends.
                    break;
                }
                else if (g.Digits.Contains(flag))
                {
                    // A digit option takes the digits after it: octal ones, or hexadecimal after 0x.
                    bool looksOctal = flag == '0' && k + 1 < word.Length;
                    // For perl -0777, 0 consumes 777; for -0x1F, x and the hex digits are consumed
                    // and the loop continues past them.
                    if (looksOctal && word[k + 1] is 'X' or 'x') { k++; while (k + 1 < word.Length && char.IsAsciiHexDigit(word[k + 1])) k++; continue; }
                    while (k + 1 < word.Length && word[k + 1] is >= '0' and <= '7') k++;
                }
                else if (g.Flags != null && !g.Flags.Contains(flag) && k + 1 == word.Length)
                {
                    // An unknown option may take the next word as its value.
                    mayHaveValue = true;
                }
            }
            // The next word to read comes after the cluster and any value it took.
            start = next;
        }
        // Running out of words leaves the operands at end, or at a permuting grammar's first
        // operand.
        return restAt < 0 ? start : restAt;
    }

    /// <summary>How a long option is read: <c>c</c> code, <c>v</c> a value, <c>f</c> a flag, <c>u</c> unknown.
    /// Unambiguous abbreviations of three characters or more count as the option.</summary>
    private static char LongKind(Grammar g, string key)
    {
        // Exact names are checked first, and a prefix family counts as a flag. Abbreviations of
        // three characters or more, dashes included, are then tried in the order code, value,
        // flag, and the first list with a match decides: for node, --e starts both --eval and
        // --env-file and is read as code.
        if (Has(g.CodeLong, key)) return 'c';
        if (Has(g.ValueLong, key)) return 'v';
        if (Has(g.LongFlags, key) || g.FlagPrefixes?.Any(prefix => key.StartsWith(prefix, StringComparison.Ordinal)) == true) return 'f';
        if (key.Length >= 3)
        {
            if (g.CodeLong?.Any(name => name.StartsWith(key, StringComparison.Ordinal)) == true) return 'c';
            if (g.ValueLong?.Any(name => name.StartsWith(key, StringComparison.Ordinal)) == true) return 'v';
            if (g.LongFlags?.Any(name => name.StartsWith(key, StringComparison.Ordinal)) == true) return 'f';
        }
        return 'u';
    }

    /// <summary>Whether a code option follows before <c>--</c>.</summary>
    private static bool LaterCode(IReadOnlyList<string> words, int from, int end, Grammar g)
    {
        // letters are the code and rest-code letters, and a short word counts when any of them
        // appears anywhere in it, so -vc counts for python's c. Long words count when LongKind
        // reads them as code, and the search stops at --.
        string letters = g.Code + g.RestCode;
        for (int i = from; i < end; i++)
        {
            string word = words[i];
            if (word == "--") return false;
            if (word.StartsWith("--", StringComparison.Ordinal))
            {
                int equals = word.IndexOf('=');
                if (LongKind(g, equals < 0 ? word : word[..equals]) == 'c') return true;
            }
            else if (word.Length > 1 && word[0] == '-' && letters.Length > 0 && word.AsSpan(1).IndexOfAny(letters.AsSpan()) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The program that reads its code from standard input in this command, if any.</summary>
    internal static string? StdinCodeReader(IReadOnlyList<string> words) => StdinReader(words, 0, 0);

    /// <summary>Whether the program at <paramref name="start"/> reads its code from standard input; its name, or null.</summary>
    private static string? StdinReader(IReadOnlyList<string> words, int start, int depth)
    {
        // No operand, or one that names standard input.
        bool FromInput(IReadOnlyList<string> w, int at) => at >= w.Count || w[at] is "-" or "/dev/stdin" or "/dev/fd/0";

        // Unlike Read, this always runs to the end of the whole word list; the depth cap stops
        // nested wrappers with null.
        int end = words.Count;
        if (start >= end || depth > 8) return null;
        string called = words[start];
        // A name with a brace is not matched, as in Read.
        if (called.Contains('{')) return null;
        string name = Path.GetFileName(called.TrimEnd('/', '\\'));
        if (name.Length == 0) return null;
        string bare = Normalize(name);
        int args = start + 1;

        // A shell with no -c code reads standard input when -s is given, or when its script is
        // missing or names standard input: bash alone and bash -s x count, bash script.sh does
        // not.
        if (ShellName.IsMatch(bare))
        {
            ShellParse shell = ParseShell(bare, words, args, end);
            return shell.Code.Count == 0 && (shell.Stdin || FromInput(words, shell.Script < 0 ? end : shell.Script)) ? name : null;
        }
        if (bare == "fish")
        {
            var code = new List<int>();
            int i = Scan(words, args, end, Fish, code);
            return code.Count == 0 && FromInput(words, i) ? name : null;
        }
        // Interpreters count with no code option and a first operand that is missing or names
        // standard input: python3 - counts, python3 app.py does not.
        if (InterpreterOf(bare) is { } interpreter)
        {
            var code = new List<int>();
            int i = Scan(words, args, end, interpreter.Grammar, code);
            return code.Count == 0 && FromInput(words, i) ? name : null;
        }

        if (AwkName.IsMatch(bare) || SedName.IsMatch(bare))
        {
            // Only a program file read from standard input counts.
            for (int i = args; i + 1 < end; i++) if (words[i] == "-f" && FromInput(words, i + 1)) return name;
            // Besides -f - as two words, the attached forms -f- and -f/dev/stdin and --file=-
            // count.
            bool fromFile = Between(words, args, end).Any(w => w is "-f-" or "-f/dev/stdin" or "--file=-" or "--file=/dev/stdin");
            return fromFile ? name : null;
        }

        // xargs reads the arguments it passes from standard input, not code.
        if (bare == "xargs") return null;

        // Wrappers are skipped as in Read, with xargs already answered above.
        if (Wrappers.TryGetValue(bare, out Wrapper? wrapper))
        {
            return StdinReader(words, Scan(words, args, end, wrapper.Grammar) + wrapper.Positionals, depth + 1);
        }

        switch (bare)
        {
            // cmd reads its commands from standard input unless /c or /k gives them.
            case "cmd":
                // Any word starting /c or /k, in either case, counts as a command given; cmd with
                // neither reads its input.
                return !Between(words, args, end).Any(w => w.Length >= 2 && w[0] == '/' && char.ToLowerInvariant(w[1]) is 'c' or 'k') ? name : null;
            case "powershell":
            case "pwsh":
                return PowerShellReadsInput(bare == "pwsh", words, args, end) ? name : null;

            // A remote shell with no command reads one from standard input; with one, the remote command may.
            case "ssh" or "rsh" or "autossh":
                {
                    // As in ReadRemote, command is the host's index; an inner result is joined
                    // after the remote program's name, as in ssh … python3.
                    int command = Scan(words, args, end, RemoteGrammar(bare));
                    // With no word after the host the remote shell reads standard input.
                    if (command + 1 >= end) return name;
                    string? behind = StdinReader(words, command + 1, depth + 1);
                    return behind is null ? null : name + " … " + behind;
                }
            case "busybox":
                return StdinReader(words, args, depth + 1);

            case "env":
                {
                    // env's options, a lone - and assignments are skipped; -S strings are not
                    // split here.
                    int i = Scan(words, args, end, Env);
                    while (i < end && (words[i] == "-" || Assignment.IsMatch(words[i]))) i++;
                    return StdinReader(words, i, depth + 1);
                }
            case "sudo":
                {
                    var values = new HashSet<char>();
                    int command = Scan(words, args, end, Sudo, flags: values);
                    while (command < end && Assignment.IsMatch(words[command])) command++;
                    // sudo -s or -i with no command starts a shell that reads standard input.
                    if (command >= end) return values.Contains('s') || values.Contains('i') ? name : null;
                    return StdinReader(words, command, depth + 1);
                }
            default:
                return null;
        }
    }

    /// <summary>The program that splits its standard input into words to pass on, if any.</summary>
    internal static string? SplitsInput(IReadOnlyList<string> words) => Splitter(words, 0, 0);

    /// <summary>Whether <paramref name="start"/>'s program splits its standard input into words rather than taking them whole.</summary>
    private static string? Splitter(IReadOnlyList<string> words, int start, int depth)
    {
        int end = words.Count;
        // Brace names and nesting past eight give null, as in StdinReader.
        if (start >= end || depth > 8 || words[start].Contains('{')) return null;
        string name = Path.GetFileName(words[start].TrimEnd('/', '\\'));
        string bare = Normalize(name);
        int args = start + 1;

        if (bare == "xargs")
        {
            var values = new HashSet<char>();
            // xargs's grammar comes from its Wrappers entry; values gathers every short letter.
            int at = Scan(words, args, end, Wrappers["xargs"].Grammar, flags: values);
            var between = Between(words, args, at);
            // -0, -d and -a, or their long forms, change or replace how xargs takes standard
            // input, and only without all of them is xargs named.
            return values.Contains('0') || values.Contains('d') || values.Contains('a') || HasLong(between, "--null") || HasLong(between, "--delimiter") || HasLong(between, "--arg-file") ? null : name;
        }
        // Other wrappers are followed to their command; any other program gives null.
        return Wrappers.TryGetValue(bare, out Wrapper? wrapper) ? Splitter(words, Scan(words, args, end, wrapper.Grammar) + wrapper.Positionals, depth + 1) : null;
    }

    /// <summary>The commands of a POSIX shell line, with the text each is fed on standard input.</summary>
    internal static List<ShellCommand> PosixCommands(string line)
    {
        var commands = new List<ShellCommand>();

        // Read both as bash and as a plain POSIX shell.
        foreach (bool bash in new[] { true, false })
        {
            int i = 0;
            // Each pass starts at 0 with NUL as the close, so it reads to the end of a line
            // without NUL; both passes append to the same list, so a command read alike by bash
            // and POSIX rules appears twice.
            new PosixParser(line, bash, commands).Parse(ref i, '\0');
        }
        return commands;
    }

    /// <summary>The commands of a cmd.exe line, with the words piped into each.</summary>
    internal static List<ShellCommand> CmdCommands(string line)
    {
        var commands = new List<ShellCommand>();
        var words = new List<string>();
        var feed = new List<string>();
        var word = new StringBuilder();
        bool inWord = false;
        bool quoted = false;
        bool dropNext = false;       // the next word is a redirection's target

        // A word ends at a blank or operator; a word right after a redirection is dropped instead
        // of kept.
        void EndWord()
        {
            if (!inWord) return;
            if (dropNext) dropNext = false;
            else words.Add(word.ToString());
            word.Clear();
            inWord = false;
        }

        void EndCommand(bool pipe)
        {
            EndWord();
            dropNext = false;
            // A leading @ is removed from the first word.
            if (words.Count > 0 && words[0].StartsWith('@')) words[0] = words[0][1..];
            // A first word opening with ' or ` loses that quote, and the last word loses the same
            // quote if it ends with one, so the words 'dir and x' become dir and x.
            if (words.Count > 0 && words[0].Length > 0 && words[0][0] is '\'' or '`')
            {
                char quote = words[0][0];
                words[0] = words[0][1..];
                if (words[^1].EndsWith(quote)) words[^1] = words[^1][..^1];
            }
            // Empty words and leading else and do, in any case, are skipped before the command.
            int first = 0;
            while (first < words.Count && (words[first].Length == 0 || words[first].Equals("else", StringComparison.OrdinalIgnoreCase) || words[first].Equals("do", StringComparison.OrdinalIgnoreCase))) first++;
            // For if exist a.txt del a.txt, the commands added start at exist, a.txt, del and
            // a.txt.
            if (first < words.Count && words[first].Equals("if", StringComparison.OrdinalIgnoreCase))
            {
                // The command of an if may start at any of its words.
                for (int i = first + 1; i < words.Count; i++) commands.Add(new(words.GetRange(i, words.Count - i), feed));
            }
            else if (first < words.Count)
            {
                commands.Add(new(words.GetRange(first, words.Count - first), feed));
            }
            // After a single |, the next command is fed this command's words and its own feed;
            // other separators start it with nothing fed.
            var nextFeed = pipe ? new List<string>(words.Concat(feed)) : new List<string>();
            words = new List<string>();
            // feed is replaced rather than cleared, since the ShellCommand just added holds the
            // old list.
            feed = nextFeed;
        }

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            // Inside double quotes every character but the closing quote is kept, including ^, |
            // and &.
            if (quoted)
            {
                if (c == '"') quoted = false;
                else word.Append(c);
                continue;
            }
            switch (c)
            {
                case '"':
                    inWord = quoted = true;
                    continue;
                // ^ keeps the next character as it stands and drops itself; a ^ at the end of the
                // line is dropped.
                case '^':
                    if (i + 1 >= line.Length) continue;
                    word.Append(line[++i]);
                    inWord = true;
                    continue;
                case ' ':
                case '\t':
                    EndWord();
                    continue;
                // || ends the command without feeding the next; a single | pipes.
                case '|':
                    if (i + 1 < line.Length && line[i + 1] == '|')
                    {
                        EndCommand(false);
                        i++;
                        continue;
                    }
                    EndCommand(true);
                    continue;
                case '\n':
                case '\r':
                // &, && and the brackets end the command; the second & of && ends an empty
                // command, which adds nothing.
                case '&':
                case '(':
                case ')':
                    EndCommand(false);
                    continue;
                case '<':
                case '>':
                    // A number right before < or > is the handle, not a word, and is discarded;
                    // further > and & are swallowed, and the next word, the target, is dropped, so
                    // in x 2>&1 both 2 and 1 vanish.
                    if (inWord && word.Length > 0 && word.ToString().All(char.IsAsciiDigit)) { word.Clear(); inWord = false; }
                    else EndWord();
                    while (i + 1 < line.Length && line[i + 1] is '&' or '>') i++;
                    dropNext = true;
                    continue;
            }
            word.Append(c);
            inWord = true;
        }
        // The last command ends at the end of the line.
        EndCommand(false);
        return commands;
    }

    /// <summary>Splits a string into words the way <c>env -S</c> does, with quotes and backslashes.</summary>
    private static List<string> SplitWords(string text)
    {
        // Single quotes keep everything; inside double quotes a backslash keeps the next
        // character, and outside quotes a backslash does too. For a "b c" d\ e the words are a, b
        // c and d e.
        var words = new List<string>();
        var word = new StringBuilder();
        bool inWord = false;
        char quote = '\0';
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quote != '\0')
            {
                if (c == quote) quote = '\0';
                else if (c == '\\' && quote == '"' && i + 1 < text.Length) word.Append(text[++i]);
                else word.Append(c);
            }
            else if (c is '"' or '\'')
            {
                quote = c;
                inWord = true;
            }
            else if (c == '\\' && i + 1 < text.Length)
            {
                word.Append(text[++i]);
                inWord = true;
            }
            else if (char.IsWhiteSpace(c))
            {
                // Whitespace of any kind ends a word; runs of it produce no extra words.
                if (inWord) words.Add(word.ToString());
                word.Clear();
                inWord = false;
            }
            else
            {
                word.Append(c);
                inWord = true;
            }
        }
        if (inWord) words.Add(word.ToString());
        return words;
    }

    /// <summary>A program's name in lower case, without <c>.exe</c> or <c>.com</c>.</summary>
    private static string Normalize(string called)
    {
        string lower = called.ToLowerInvariant();
        // PYTHON3.EXE becomes python3; other extensions stay, so script.bat keeps its name.
        return lower.EndsWith(".exe", StringComparison.Ordinal) || lower.EndsWith(".com", StringComparison.Ordinal) ? lower[..^4] : lower;
    }

    /// <summary>
    /// A lone - is not an option, so it can stand as a value or operand.
    /// </summary>
    private static bool OptionLike(string word) => word.Length > 1 && word[0] == '-';

    /// <summary>
    /// An exact, case-sensitive lookup; a null list holds nothing.
    /// </summary>
    private static bool Has(string[]? list, string key) => list != null && Array.IndexOf(list, key) >= 0;

    /// <summary>Whether a word is the long option <paramref name="name"/>, or an abbreviation of it, with or without a value.</summary>
    private static bool Prefix(string word, string name)
    {
        // Anything after = is ignored, and an abbreviation needs three characters, dashes
        // included, and the leading --, so --expr=s/a/b/ matches --expression but -e does not.
        int equals = word.IndexOf('=');
        string key = equals >= 0 ? word[..equals] : word;
        return key == name || key.Length >= 3 && key.StartsWith("--", StringComparison.Ordinal) && name.StartsWith(key, StringComparison.Ordinal);
    }

    /// <summary>
    /// True when any word is name or an abbreviation of it.
    /// </summary>
    private static bool HasLong(IEnumerable<string> words, string name) => words.Any(word => Prefix(word, name));

    private static List<string> Between(IReadOnlyList<string> words, int from, int to)
    {
        var between = new List<string>();
        // to is clamped to the list's length, so a stop past the end copies to the last word.
        for (int i = from; i < Math.Min(to, words.Count); i++) between.Add(words[i]);
        return between;
    }

    /// <summary>
    /// An empty or inverted range gives no indexes: Range(3, 6) is 3, 4, 5.
    /// </summary>
    private static int[] Range(int from, int to) => from < to ? Enumerable.Range(from, to - from).ToArray() : [];

    /// <summary>A command's words, and the texts fed to it on standard input.</summary>
    internal sealed record ShellCommand(List<string> Words, List<string> Feed);

    /// <summary>A recursive-descent reading of a POSIX shell line into commands, with quotes, substitutions,
    /// redirections and heredoc bodies.</summary>
    private sealed class PosixParser(string s, bool bash, List<ShellCommand> commands)
    {
        private readonly string s = s;

        /// <summary>
        /// bash turns on &amp;&gt; and $'…' reading; without it &amp; ends a command and $' is a
        /// dollar followed by single quotes.
        /// </summary>
        private readonly bool bash = bash;

        /// <summary>
        /// commands is shared with the caller and with every nested Parse, so commands inside
        /// substitutions and subshells join the same list, each when its own command ends.
        /// </summary>
        private readonly List<ShellCommand> commands = commands;

        /// <summary>Reads commands until <paramref name="close"/> or the end of the input, <c>i</c> past the close.</summary>
        public void Parse(ref int i, char close)
        {
            List<string> words = [];
            List<string> feed = [];
            var word = new StringBuilder();
            bool inWord = false;
            int next = 0;                       // the next word: 0 an argument, 1 a redirection's target, 2 input text, 3 a heredoc's delimiter
            // heredoc holds a delimiter waiting for the next line break, where its body is read.
            string? heredoc = null;

            void EndWord()
            {
                // Where a word goes depends on next: arguments go to words, here-string text to
                // feed, a heredoc delimiter to heredoc, and a redirection target nowhere.
                if (!inWord) return;
                string text = word.ToString();
                switch (next)
                {
                    case 0:
                        words.Add(text);
                        break;
                    case 2:
                        feed.Add(text);
                        break;
                    case 3:
                        heredoc = text;
                        break;
                }
                next = 0;
                word.Clear();
                inWord = false;
            }

            void EndCommand(bool pipe)
            {
                EndWord();
                next = 0;
                // Leading reserved words and assignments are skipped, so if x=1 python3 -c … keeps
                // python3 onward; a command is added even when no words remain.
                int first = 0;
                while (first < words.Count && (PosixKeywords.Contains(words[first]) || Assignment.IsMatch(words[first]))) first++;
                commands.Add(new ShellCommand(words.GetRange(first, words.Count - first), feed));
                // A single | or |& feeds this command's words and feed to the next; other ends
                // start it empty.
                var nextFeed = pipe ? new List<string>(words.Concat(feed)) : new List<string>();
                words = [];
                feed = nextFeed;
            }

            // stripTabs is set by <<- and lets tab-indented delimiter lines match.
            bool stripTabs = false;
            while (i < s.Length)
            {
                char c = s[i];
                // The close character hands control back to the caller of a nested Parse, with i
                // past it; at the top level close is NUL.
                if (c == close)
                {
                    i++;
                    break;
                }

                switch (c)
                {
                    // Single quotes keep everything literally; an unclosed one runs to the end of
                    // the line.
                    case '\'':
                        i++;
                        while (i < s.Length && s[i] != '\'')
                        {
                            word.Append(s[i]);
                            i++;
                        }
                        i++;
                        inWord = true;
                        continue;
                    case '"':
                        i++;
                        ReadDoubleQuoted(ref i, word);
                        inWord = true;
                        continue;
                    // A backslash keeps the next character; backslash-newline is a line
                    // continuation and leaves nothing.
                    case '\\':
                        if (i + 1 < s.Length && s[i + 1] != '\n')
                        {
                            word.Append(s[i + 1]);
                            inWord = true;
                        }
                        i += 2;
                        continue;
                    // Backtick text is parsed as commands of its own, added before the outer one,
                    // and the outer word keeps a `` placeholder: echo `id` adds [id] and then
                    // [echo, ``].
                    case '`':
                        i++;
                        Parse(ref i, '`');
                        word.Append("``");
                        inWord = true;
                        continue;
                    case '$':
                        i++;
                        ReadDollar(ref i, word);
                        inWord = true;
                        continue;
                    case ' ':
                    case '\t':
                        EndWord();
                        i++;
                        continue;
                    // In bash, &> and &>> redirect, so the next word is a target and dropped.
                    case '&' when bash && i + 1 < s.Length && s[i + 1] == '>':
                        // bash's &> and &>> redirect both outputs.
                        EndWord();
                        i += i + 2 < s.Length && s[i + 2] == '>' ? 3 : 2;
                        next = 1;
                        continue;
                    // & and && end the command; neither feeds the next one.
                    case '&':
                        EndCommand(false);
                        i++;
                        while (i < s.Length && s[i] == '&') i++;
                        continue;
                    case '\n':
                    case '\r':
                        EndCommand(false);
                        i++;
                        // Without a pending heredoc the line break just ends the command.
                        if (heredoc is null) continue;

                        // The body runs until its delimiter line, and is fed to the command before it.
                        var body = new StringBuilder();
                        while (i < s.Length)
                        {
                            int lineEnd = s.IndexOf('\n', i);
                            if (lineEnd < 0) lineEnd = s.Length;
                            // Carriage returns are trimmed so CRLF lines compare; the delimiter is
                            // the word's text with its quotes already removed, so <<'EOF' ends at
                            // a line reading EOF.
                            string lineText = s[i..lineEnd].TrimEnd('\r');
                            i = Math.Min(s.Length, lineEnd + 1);
                            if ((stripTabs ? lineText.TrimStart('\t') : lineText) == heredoc) break;
                            body.Append(lineText).Append('\n');
                        }
                        // The body joins the feed of the command added last, so for cat <<EOF with
                        // a line hello, cat is fed hello and a newline.
                        if (commands.Count > 0) commands[^1].Feed.Add(body.ToString());
                        heredoc = null;
                        continue;
                    // ; and the case terminators ;;, ;& and ;;& end the command.
                    case ';':
                        EndCommand(false);
                        i++;
                        while (i < s.Length && s[i] is '&' or ';') i++;
                        continue;
                    case '|':
                        if (i + 1 < s.Length && s[i + 1] == '|')
                        {
                            EndCommand(false);
                            i += 2;
                            continue;
                        }
                        EndCommand(true);
                        // |& is consumed as one operator.
                        i += i + 1 < s.Length && s[i + 1] == '&' ? 2 : 1;
                        continue;
                    // A subshell's commands are read by a nested Parse up to ), after the command
                    // before it ends.
                    case '(':
                        EndCommand(false);
                        i++;
                        Parse(ref i, ')');
                        continue;
                    // A ) with no open subshell at this level ends the command and is skipped.
                    case ')':
                        EndCommand(false);
                        i++;
                        continue;
                    case '<':
                    case '>':
                        // <(…) and >(…) keep their whole text as the word, which is what Read's <(
                        // check looks for, while their inner commands are added too.
                        if (i + 1 < s.Length && s[i + 1] == '(')
                        {
                            // A process substitution is a word of its own.
                            int from = i;
                            i += 2;
                            Parse(ref i, ')');
                            word.Append(s, from, i - from);
                            inWord = true;
                            continue;
                        }

                        // A number before the operator is the file descriptor, not a word.
                        if (inWord && word.Length > 0 && word.ToString().All(char.IsAsciiDigit)) { word.Clear(); inWord = false; }
                        else EndWord();
                        int opStart = i;
                        i++;
                        while (i < s.Length && s[i] is '&' or '-' or '<' or '>' or '|') i++;
                        string op = s[opStart..i];
                        // <<< makes the next word fed text, << and <<- make it a heredoc
                        // delimiter, and any other operator makes it a dropped target, so in x
                        // 2>&1 the 1 is dropped.
                        if (op.StartsWith("<<<", StringComparison.Ordinal)) next = 2;
                        else if (op.StartsWith("<<", StringComparison.Ordinal)) { next = 3; stripTabs = op.StartsWith("<<-", StringComparison.Ordinal); }
                        else next = !op.EndsWith("&-", StringComparison.Ordinal) ? 1 : 0;    // 3<&- closes, naming nothing
                        continue;
                    // # starts a comment only at the start of a word, so a#b stays one word; the
                    // comment runs to the line break, which still ends the command.
                    case '#' when !inWord:
                        while (i < s.Length && s[i] != '\n') i++;
                        continue;
                }

                word.Append(c);
                inWord = true;
                i++;
            }
            // The words left at the end of the input, or at the close, form the last command.
            EndCommand(false);
        }

        /// <summary>Reads a double-quoted string, <c>i</c> past its closing quote.</summary>
        private void ReadDoubleQuoted(ref int i, StringBuilder word)
        {
            // A backslash escapes only a newline, a double quote, $, a backslash or a backtick,
            // and before anything else it stays in the word; $ and backticks expand as they do
            // outside quotes.
            while (i < s.Length && s[i] != '"')
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length && s[i + 1] is '\n' or '"' or '$' or '\\' or '`')
                {
                    if (s[i + 1] != '\n') word.Append(s[i + 1]);
                    i += 2;
                }
                else if (c == '$')
                {
                    i++;
                    ReadDollar(ref i, word);
                }
                else if (c == '`')
                {
                    i++;
                    Parse(ref i, '`');
                    word.Append("``");
                }
                else
                {
                    word.Append(c);
                    i++;
                }
            }
            // i moves past the closing quote, or past the end when none was found.
            i++;
        }

        /// <summary>Reads what follows a <c>$</c>: an arithmetic expansion, a command substitution, a parameter or bash's <c>$'…'</c>.</summary>
        private void ReadDollar(ref int i, StringBuilder word)
        {
            // $(( is arithmetic: copied with its brackets, with substitutions inside it parsed.
            if (i + 1 < s.Length && s[i] == '(' && s[i + 1] == '(')
            {
                word.Append('$');
                ReadNested(ref i, '(', ')', word);
                return;
            }
            // $( is a command substitution: its commands are parsed and the word keeps $() in
            // their place.
            if (i < s.Length && s[i] == '(')
            {
                i++;
                Parse(ref i, ')');
                word.Append("$()");
                return;
            }
            // ${ is copied through its matching }.
            if (i < s.Length && s[i] == '{')
            {
                word.Append('$');
                ReadNested(ref i, '{', '}', word);
                return;
            }
            // bash's $'…' keeps each character after a backslash as it stands, dropping the
            // backslash, and leaves no $ in the word.
            if (bash && i < s.Length && s[i] == '\'')
            {
                i++;
                while (i < s.Length && s[i] != '\'')
                {
                    if (s[i] == '\\' && i + 1 < s.Length) i++;
                    word.Append(s[i]);
                    i++;
                }
                i++;
                return;
            }
            // Any other $ stays, and the name after it is read as ordinary characters.
            word.Append('$');
        }

        /// <summary>Reads a bracketed expansion up to its matching <paramref name="shut"/>, reading the commands substituted inside it.</summary>
        private void ReadNested(ref int i, char open, char shut, StringBuilder word)
        {
            // depth counts brackets of the given kind from the first one, so $((1+(2))) closes at
            // its last ). Quoted text and escaped characters are copied without counting, and $(
            // and backticks inside are parsed as commands with placeholders.
            int depth = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (c == open)
                {
                    depth++;
                    word.Append(c);
                    i++;
                }
                else if (c == shut)
                {
                    word.Append(c);
                    i++;
                    if (--depth == 0) return;
                }
                else if (c == '\\' && i + 1 < s.Length)
                {
                    word.Append(c).Append(s[i + 1]);
                    i += 2;
                }
                else if (c == '\'')
                {
                    int from = i;
                    i++;
                    while (i < s.Length && s[i] != '\'') i++;
                    i = Math.Min(s.Length, i + 1);
                    word.Append(s, from, i - from);
                }
                else if (c == '"')
                {
                    i++;
                    word.Append('"');
                    ReadDoubleQuoted(ref i, word);
                    word.Append('"');
                }
                else if (c == '$' && i + 1 < s.Length && s[i + 1] == '(' && (i + 2 >= s.Length || s[i + 2] != '('))
                {
                    i += 2;
                    Parse(ref i, ')');
                    word.Append("$()");
                }
                else if (c == '`')
                {
                    i++;
                    Parse(ref i, '`');
                    word.Append("``");
                }
                else
                {
                    word.Append(c);
                    i++;
                }
            }
        }
    }
}
