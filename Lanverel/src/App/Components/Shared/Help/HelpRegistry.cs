//   HelpRegistry.cs
//   Lanverel.App
//
//= Built-in help: the table of content, the topic content, and the search behind
//  the Help window.

#pragma warning disable ERP022 // Unobserved exception in a generic exception handler

namespace Lanverel.App.Components.Shared.Help;

/// <summary>
/// Everything the Help window knows how to show: the topics, the index, and how to
/// find a topic for a route or a search term.
/// </summary>
public static class HelpRegistry
{
    /// <summary>Every topic, in table-of-content order.</summary>
    public static readonly IReadOnlyList<HelpTopic> Topics =
    [
        new("today", "Today", "fa-sun", true, 1,
            "Your landing page: the emails that matter now, decisions waiting on you, your next event, and customizable cards for the rest of your day.",
            ["today", "dashboard", "home", "important now", "essentials", "all panels",
             "daily briefing", "needs you", "up next", "crm today", "ask your sources",
             "latest from your people", "your agents", "learning about you", "top reads",
             "deals", "customize today", "panel library", "custom card", "generated panel",
             "vibe card", "f1", "help window", "command palette", "refresh"],
            Steps(
                "Open Today (/today). Important now lists the emails that matter; hover the info icon to see \"Why this appeared\".",
                "Use a message row's ... menu to choose Not important, Always show this sender, or Snooze.",
                "Switch between Essentials (cards with content) and All panels (every card you have switched on).",
                "Click the gear to open Customize Today (/today/settings): switch cards on or off, reorder them with the arrows, or click Reset layout. You can also drag a card by the grip on its top edge.",
                "Add a card from the panel library (/today/library), build one from a prompt (/today/panel-editor/new), or choose Add to Today on an app in Vibes (/vibes).",
                "In Needs you, click Review and answer to respond to requests from your AI helpers.",
                "Press F1 anywhere to open help for the current page; press Ctrl+K (Cmd+K on Mac) to jump to a page by name.")),

        new("inbox", "Inbox", "fa-inbox", true, 2,
            "Read, sort, teach, and send email across all your accounts, with New Mail Review, Common Folders, undo, and the mail settings pages.",
            ["inbox", "mail", "email", "unread", "new mail review", "common folders",
             "how mail gets sorted", "smart mailbox", "vip", "teach", "junk", "block sender",
             "snooze", "archive", "undo", "move to folder", "compose", "send later", "outbox",
             "templates", "email rules", "inbox behavior", "spam review", "vacation responder",
             "reading pane"],
            Steps(
                "Open Inbox (/inbox). Mailboxes are on the left, messages in the middle, and the open message on the right.",
                "Click Unread in the sidebar (/unread) for New Mail Review; click a lane to filter it, or use Teach senders to handle unclassified senders in batches.",
                "Common Folders shows Newsletters, Promotions and Low Priority from every account together; \"How mail gets sorted\" opens Inbox Behavior (/inbox-behavior).",
                "Right-click a message and choose Teach to set how that sender's future mail is handled; use Mark as junk or Block sender for unwanted mail.",
                "Every inbox action shows a toast with Undo; you can also press Ctrl+Z or Alt+Z within about 30 seconds.",
                "Click New (or press N) to write. Ctrl+Enter sends; the arrow next to Send schedules it for later. Sent mail waits 5 seconds in the Outbox (/outbox), where you can undo it.",
                "Email Rules (/rules), Templates (/templates), Spam Review (/spam-review) and Vacation Responder (/vacation-responder) are listed in Settings after you turn on Show advanced.")),

        new("contacts", "Contacts", "fa-address-book", true, 3,
            "People Lanverel knows from your email and messages: search, mark VIPs, merge duplicates, set sender policy, block senders, and fill in your own contact card.",
            ["contacts", "people", "address book", "vip", "search contacts", "merge",
             "duplicates", "possible duplicates", "identifiers", "add identifier",
             "sender policy", "block sender", "block domain", "blocked senders", "unblock",
             "remove contact", "restore", "archived", "newsletters", "notes", "addresses",
             "your card", "contact card", "start a matter", "remote images"],
            Steps(
                "Open Organize > Contacts (/contacts); people you exchange email or messages with are added automatically.",
                "Click a row to open details; edit names on the Profile tab and click Save.",
                "To combine duplicates, tick two or more rows and click Merge selected, or use the Possible duplicates tab and click Merge group.",
                "To block someone, open them and click Block sender or Block domain; undo it with Blocked senders > Unblock.",
                "Set how a sender's future mail is handled under Sender policy (Mark as, AI, Expire), then click Save policy.",
                "Click Your card (or open /settings/me) to tell Lanverel your own name and addresses, then click Save card.")),

        new("calendar", "Calendar", "fa-calendar", true, 4,
            "See and edit events from your Google, Microsoft, CalDAV and (on Mac) Apple calendars in Month, Week, Day or Schedule view, and manage calendar accounts.",
            ["calendar", "events", "meetings", "schedule", "appointments", "month", "week",
             "day", "agenda", "create event", "reschedule", "drag", "all day", "alert",
             "google calendar", "outlook calendar", "microsoft 365", "caldav", "icloud", "apple calendar",
             "calendar settings", "calendar accounts", "re-authorize", "sync calendar", "time zone"],
            Steps(
                "Open Organize > Calendar (/calendar); use Today, the arrows, and the view button (Month, Week, Day, Schedule).",
                "Click Create to add an event; it needs a connected Google or Microsoft calendar.",
                "Click an event to edit or Delete it; changes go straight to that Google or Microsoft calendar.",
                "Drag an event in Month, Week or Day view to reschedule it.",
                "Click the gear button to open Calendar Accounts (/calendar-settings), where you connect Google or Outlook or add a CalDAV calendar.",
                "If you see \"Calendar authorization needs attention\", click Re-authorize and sign in again.")),

        new("tasks", "Tasks", "fa-list-check", true, 5,
            "Your to-do list from typed entries, emails, chats, Apple Reminders and AI helpers: filter by due date, edit, complete, and get the Assistant's help.",
            ["tasks", "todo", "to-do", "due date", "overdue", "priority", "urgent", "add task",
             "create task", "task from email", "due date event", "complete task", "delete task",
             "find hidden tasks", "make my plan", "reminders", "apple reminders", "linked tasks",
             "needs you", "worker requests", "human task", "approvals", "review and answer"],
            Steps(
                "Open Organize > Tasks (/tasks); type in \"What needs doing?\" and press Enter or click Add.",
                "In the Inbox, right-click a message and choose Create task(s), or Create task(s) + due date event to also add a calendar event.",
                "Click a task to edit Title, Description, Due date or Priority, then click Save; click the circle to mark it done.",
                "Use the Today, Overdue and High/Urgent chips or tiles to filter.",
                "Find hidden tasks and Make my plan open the Assistant (/ai) with a prompt; nothing changes until you act.",
                "Requests from your AI workers are not tasks; answer them in Today's Needs you card (/today) or Automate > Worker Requests (/system-inbox).")),

        new("search", "Search", "fa-magnifying-glass", true, 6,
            "Find messages and indexed documents by meaning, exact words, or attachment text, clean up results in bulk, or ask the agent about what you found.",
            ["search", "find", "smart search", "semantic", "keyword", "exact phrase", "attachment search",
             "document search", "match badge", "relevance", "newest", "deep search", "select all", "junk",
             "block sender", "block domain", "delete", "bulk cleanup", "ask the agent", "scope",
             "source link", "open source"],
            Steps(
                "Open Knowledge > Search (/search), or type in the sidebar \"Search messages\" box and press Enter.",
                "In the Inbox, type a search and click \"Deep search\" to run it on the full Search page.",
                "Choose Mode: Smart (default, meaning plus exact words), Semantic (meaning and attachment text), or Keyword (exact words only).",
                "Document matches come from files added under Data Hub > Files & folders (/file-access); click one to open it in Documents.",
                "Sort message results with Relevance or Newest; click a card to open the message in its own window.",
                "Tick messages (or \"Select all\") to use Junk, Block sender, Block domain, or Delete; Delete moves them to Trash after you confirm.",
                "Use the \"Ask the agent\" panel to summarize or act on all results, or only the ticked ones (the scope chip shows which).")),

        new("ai", "Assistant", "fa-comments", true, 7,
            "Ask across your data hub, open the sources behind each answer, and keep finished work as artifacts in Library.",
            ["assistant", "ai", "chat", "ask", "sources", "citation", "answer", "new chat",
             "history", "resume conversation", "choose model", "pin as default", "automatic", "playbook",
             "attach files", "approve once", "always allow", "permission", "queue", "steer",
             "stop", "artifact", "mission", "working context"],
            Steps(
                "Open Assistant (/ai) from the top of the menu, or click Assistant in the bottom status bar to open it in its own window.",
                "If no AI is connected, choose Use my subscription, Set up a free AI, or Add a provider key; each opens AI & Models (/llm-setup).",
                "Type a request and press Enter; click \"+\" beside the box for a new chat; click History to reopen, pin, rename, or delete chats.",
                "Ask it to look in your data explicitly, e.g. \"search my emails for...\"; click the chips under Sources to open the records behind an answer.",
                "Click the toolbar AI chip, then Choose model, to change the AI for this conversation; Pin as default keeps it; Use automatic selection lets Model Scout choose.",
                "Click Artifact under an answer to keep it; all artifacts are in Knowledge > Library (/artifacts).",
                "Attach images (up to 4 MB) or text files (up to 256 KB) with Attach files; add PDFs and Office files through Files & folders (/file-access).")),

        new("channels", "Accounts & channels", "fa-tower-broadcast", true, 8,
            "Connect email, chat apps, Apple Messages, WhatsApp, Android texts, and calendars, then manage, share, and catch up those accounts.",
            ["accounts", "add account", "connect", "email", "gmail", "outlook", "microsoft sign-in",
             "app password", "fast setup", "edit account", "reconnect", "messaging channels",
             "telegram", "slack", "discord", "whatsapp", "imessage", "apple messages", "android texts",
             "sms", "mobile app", "share accounts", "background catch-up", "backfill", "accounts & connections",
             "chrome"],
            Steps(
                "To add an email account, open Add account in the Data Hub section of the sidebar (/accounts/new), pick Email (IMAP/SMTP), enter your address, choose Personal or Work, and click Save account.",
                "Outlook, Hotmail and Microsoft 365: click Sign in with Microsoft. Gmail: click Run guided Google setup, a one-time setup of about ten minutes.",
                "To fix a mailbox that needs attention, right-click it under Data Hub, choose Edit account, and click Reconnect OAuth. Don't delete the account.",
                "To connect Telegram, Slack or Discord, open Messaging Channels (/channel-settings), click the app's tile, paste the token, then Test connection.",
                "To link WhatsApp, open /channels/whatsapp, click Show QR code, then on your phone go to Settings > Linked Devices > Link a Device.",
                "Apple Messages works on a Mac only: choose Apple Messages (iMessage) in Add account and give Lanverel Full Disk Access.",
                "Android texts: pair the phone at Mobile App (/channels/mobile), turn on Live SMS bridge in the phone app, then use /android-sms.")),

        new("models", "AI & Models", "fa-microchip", true, 9,
            "Connect a ChatGPT, Claude, or Gemini subscription, a free local AI, or an API key, let Model Scout pick the AI for each job, and keep spending and connection problems in check.",
            ["ai & models", "ai connections", "model scout", "subscription", "chatgpt", "claude", "gemini",
             "ollama", "lm studio", "local ai", "api key", "openai", "anthropic", "openrouter", "spend guard",
             "call history", "model pricing", "routing profile", "budget", "ai provider status",
             "needs attention", "model overrides", "embedding model", "image analysis", "mail ai cost", "copilot"],
            Steps(
                "To connect an AI, open AI & Models in the Settings menu (/llm-setup) and follow Get AI working, or click Set up subscriptions to sign in with ChatGPT, Claude, or Gemini.",
                "To use an API key, find the provider's card under Connect providers, click Add API key, paste it, and click Connect. Set a spending limit in the provider's dashboard first.",
                "Model Scout (/model-scout) chooses the AI for each job. Under \"What matters most?\" pick Balanced, Quality, Faster, or Lower cost.",
                "To see costs, open LLM Call History (/llm-call-history). Spend Guard (/spend-guard) can pause a job automatically during an extreme spending spike.",
                "If an AI connection needs attention, open AI Provider Status (/ai-status) and click Fix connection on the provider with the problem.",
                "To choose local, basic, or capped cloud junk filtering, open Mail AI cost & privacy (/mail-ai-processing).",
                "To let ChatGPT or Copilot read Lanverel, use Settings > ChatGPT & Dot (/settings/chatgpt) or Microsoft Copilot (/settings/copilot).")),

        new("knowledge", "Knowledge & Library", "fa-book-open-reader", true, 10,
            "Browse and correct what Lanverel has learned about people, connections, and senders, export knowledge as Markdown, and reopen finished work from your chats in the Library.",
            ["knowledge", "knowledge map", "knowledge graph", "people", "connections", "facts", "context pack",
             "confirm", "forget", "rebuild graph", "markdown export", "export knowledge", "vault", "what it knows",
             "sender patterns", "attention", "library", "artifacts", "finished work", "versions", "timeline",
             "evidence packet", "citations", "sources"],
            Steps(
                "Open Knowledge (/knowledge) in the Knowledge section of the menu; the views are Map, Graph, Context, and Health.",
                "Map: use Show to filter, then click a node to see What we know, Recent activity, and its connections.",
                "Context: type a question and choose Build pack; use Confirm or Forget on each fact.",
                "To export, choose Preview & export on Knowledge (/knowledge-export), tick items, then Export selected and pick a folder.",
                "What It Knows (/attention-model): pick a treatment under \"Agent should treat this as\", then Save; Reset evidence clears what was learned.",
                "Library (/artifacts): search by title or filter by type, select an item, and use Open chat to revise it; Delete removes all versions.")),

        new("vibes", "Vibes — custom apps", "fa-wand-magic-sparkles", true, 11,
            "Describe a tracker, workflow, message action, or small automation in plain English, and Vibes builds the records, screens, rules and helpers, which you can change later.",
            ["vibes", "custom apps", "build app", "mini apps", "tracker", "ask vibes", "edit with ai",
             "records", "import csv", "export csv", "alerts", "app agents", "design", "reports",
             "inside", "vibe file", ".vibe", "install a vibe", "ready-made apps", "library & sharing",
             "export package", "add to today", "pin", "pipeline tracker"],
            Steps(
                "Open Automate > Vibes — custom apps (/vibes). Describe what the app should do under \"What should it do?\" and click \"Build app\"; \"Need an idea?\" offers starters.",
                "Open an app from its card (\"Open\") or from its name under Vibes in the menu (/vibes/app/<name>).",
                "To change an app, click \"Edit with AI\" inside it, or use Ask Vibes (/vibes/chat).",
                "Use \"Import CSV\" / \"Export CSV\" in an app to move records to and from spreadsheets.",
                "To install a shared app, click \"Import a vibe\" (/vibes/import), pick a .vibe file or paste a package, click \"Review package\", then \"Install vibe\".",
                "Card \"Manage\" menu: Export package, Save sharing file, Add to Today, Pin, Delete vibe. Deleting removes the app's records too.")),

        new("agents", "Workers, playbooks & tools", "fa-robot", true, 12,
            "Create, watch, and control AI workers, install ready-made agents, answer worker requests, and manage playbooks and tool connectors.",
            ["workers", "agents", "agent library", "ai memory keeper", "new agent", "worker activity", "worker requests",
             "needs attention", "instructions", "operating manual", "schedule", "skills", "playbooks", "import playbook",
             "skill.md", "capabilities", "pipeline tracker", "export worker", "import worker", "connect this device",
             "co-working machine", "system agents", "promo agent", "mcp connectors", "tool inventory",
             "agent profiles", "employees"],
            Steps(
                "Open Automate > Workers (/agents) to see your workers. Select one to see its Overview, Activity, Runs, Instructions, Schedule, Skills, Mail, Chat and Settings tabs.",
                "To install a ready-made agent, open Agent Library (/agents/library), click \"Set up this agent\", choose accounts and a schedule, click \"Preview instructions\", then \"Install & run\" or \"Install paused\".",
                "To build your own, click + next to Team on Workers (/agents/new). Describe the job and give a name plus the worker's own mailbox address and password, then click \"Create & run first cycle\".",
                "To change how a worker behaves, use its Chat tab, or Instructions > \"Request a change\" > \"Preview change\" > \"Review & apply\". Schedules, send limits and budgets are changed in plain English the same way.",
                "Questions from workers arrive in Worker Requests (/system-inbox), which opens the \"Lanverel Agents\" mailbox in the Inbox. Reply like normal mail.",
                "Playbooks (/skill-manager): select one and use \"Run now\" or \"Enable for agents\". \"New playbook\" creates one; \"Import playbook\" brings in a SKILL.md folder.",
                "To let Claude Desktop or other AI apps use your data hub, open Settings > Show advanced > MCP Connectors (/mcp-connectors), click Connect, then restart that app.")),

        new("profiles", "Profiles, settings & system safety", "fa-id-badge", true, 13,
            "Settings and the gear menu, profiles, pairing your own computers, appearance, privacy and data at rest, crash reporting, backups and restore, app updates, and health and diagnostic pages.",
            ["settings", "gear menu", "find a setting", "show advanced", "profiles", "switch profile", "clone",
             "export", "import", "devices & sync", "pair", "peer", "unpair", "appearance", "text size",
             "zoom", "dark mode", "skin", "sidebar", "top menu", "demo tour", "privacy", "data at rest",
             "encryption", "credential catalog", "crash reporting", "bug report", "voice", "backups", "restore",
             "database", "updates", "check for updates", "cloud sync", "sync status", "debug log",
             "capability health", "system health", "firewall"],
            Steps(
                "Open Settings from the gear button (Settings and tools) at the top right, or at the bottom of the sidebar (/settings). Use \"Find a setting\" or tick \"Show advanced\" for deeper tools.",
                "To change text size, theme, skin or menu layout, open Appearance (/appearance). Menu layout is \"Top menu\" or \"Sidebar\".",
                "To switch, create, clone or export a profile, open Profiles (/profiles). \"Switch\" closes Lanverel and reopens it in that profile.",
                "To pair your own computers, open Devices & Sync (/pair-as-peer). Click \"Start advertising\" on one computer. On the other, click \"Scan LAN (12s)\", enter the 4-digit code and click \"Pair with...\".",
                "To back up or restore, use gear menu > \"Backups...\" (/database). Then \"Create database backup\", or \"Restore...\" > \"Recover deleted items (merge)\".",
                "To update, use gear menu > \"Check for updates...\", then click \"Update\". Lanverel closes, updates and reopens.",
                "If something isn't working, open Help & health (/settings/help-health), Capability health (/settings/capabilities) or the Debug Log (/debuglog).")),

        new("research", "Research & Matters", "fa-scale-balanced", true, 14,
            "Turn selected messages, searches, and files into cited work, and keep an ongoing question's evidence, people, claims, brief, and collection rules together in a Matter.",
            ["research", "matter", "matters", "start a matter", "add to matter", "evidence", "sources",
             "story", "chronology", "timeline", "suggested", "collection rules", "brief", "keep copies",
             "evidence packet", "claims", "your account", "ask this matter", "matter chat", "citation",
             "dispute", "insurance claim", "deal", "hiring", "project"],
            Steps(
                "Open Matters (/matters) in the Organize section, choose Start a matter, and pick the kind of matter.",
                "Type who or what it is about (a name is enough), choose Start and find evidence, include what belongs, then Start collecting.",
                "From the Inbox, right-click an email and choose Start a Matter from this email or Add to Matter...; contacts and documents also offer Add to Matter....",
                "The tabs are Home, Story, Suggested, Evidence, People, Analysis, and Collection; Ask this Matter answers only from the matter's evidence.",
                "On Collection, click a highlighted part of a rule to change it; Check all mail now runs a full check.",
                "On Home, Write the brief, then save it as PDF or Word; Keep copies saves source text inside the matter; Evidence packet makes a printable packet.")),

        new("context", "Data Hub, notes & imported sources", "fa-note-sticky", true, 15,
            "Bring your emails, messages, files, notes, calendars, and past AI conversations together in your data hub, import exports and AI memories, and keep your data when you change AI.",
            ["data hub", "notes", "about me", "assistant instructions", "secrets", "passwords", "table note", "smart note",
             "imported sources", "import", "chatgpt export", "archive", "resume", "website", "feed", "automatic file refresh",
             "ai memory", "memory snapshot", "ai memory keeper", "collector", "export", "change ai",
             "use your data in other ai apps", "privacy"],
            Steps(
                "Open Data Hub (/data-hub) to add email, messages, files, notes, calendar, and imported sources, and to choose your AI.",
                "Notes (/notes): New note makes a text note; the arrow beside it adds Table, Smart, or Secrets notes. Secrets are encrypted on this computer and never synced or sent to the AI.",
                "Imported Sources (/context-sources): choose Add source, pick the type, Register source, then Import archive on the card.",
                "For a ChatGPT export, use Automatic file refresh, enter the file path, and choose Watch this file. Lanverel does not sign in to ChatGPT.",
                "To collect ChatGPT or Claude memories, choose Set up an information collector, pick AI Memory Keeper in Agent Library (/agents/library), then Install & run.",
                "To take data with you: Preview & export on Knowledge for Markdown, Profiles (/profiles) to export a whole profile, and AI & Models (/llm-setup) to switch AI.")),

        new("intelligence", "Capture & communication intelligence", "fa-wave-square", true, 16,
            "Record meetings into sourced notes, send photos from your paired phone, turn routine alerts into quiet signals, and review rules learned from your corrections.",
            ["meeting capture", "record meeting", "transcript", "meeting notes", "meeting detected",
             "microphone", "computer audio", "mobile app", "pair phone", "mobile captures", "photos", "receipts",
             "notification intelligence", "alerts", "signals", "learn this source", "learned rules", "learning",
             "corrections", "guidance rules", "filing rules", "revert", "forget"],
            Steps(
                "Open Meeting Capture (/meetings), pick the Calendar meeting and audio sources, choose Start capture, then Stop and create notes.",
                "When \"Meeting detected\" appears, choose Record or Dismiss; recording never starts on its own.",
                "Pair a phone: Messaging Channels > Mobile App (/channels/mobile) > Show pairing code, then scan it with the Lanverel app.",
                "Photos sent from the phone appear in Mobile Captures (/mobile-captures) with the text read from them.",
                "Notification Intelligence (/notification-intelligence): enter an exact sender with at least two messages, then choose Learn this source.",
                "Learned Rules (/learning): Remove a rule, Revert a taught sender, or Forget a correction.")),

        new("files", "Files & folders", "fa-folder-open", true, 17,
            FileAccessHelp.Summary,
            ["folder", "folders", "file", "files", "documents", "google docs", "google drive", "onedrive", "one drive",
             "icloud", "dropbox", "file access"],
            FileAccessHelp.Instructions),

        new("automations", "Automations, scheduled tasks & watches", "fa-bolt", true, 18,
            "Review learned email-handling automations, and manage the scheduled tasks and message watches you create by asking the Assistant.",
            ["automations", "automation rules", "promote to server", "server-side filter", "pause automation",
             "ask for new ideas", "scheduled tasks", "recurring task", "every morning", "cron", "message watch",
             "watch my email", "text me when", "notify me", "background processes", "turn off"],
            Steps(
                "Open Automate > Automations (/automations) to review learned email-handling rules. Use the On/Off switch to allow or pause one, and the trash button to delete it.",
                "Newly learned rules are marked [Learned] and start Off until you turn them on. A rule that is on handles new matching mail from then on; the clock button shows what it recently did.",
                "If your action policy reviews an action (such as deleting mail), a match waits under \"Waiting for your approval\" until you click Approve or Decline.",
                "\"Ask for new ideas\" opens the Assistant to suggest safe automations from your recent approvals. You can also ask the Assistant to list, pause, resume or delete automations.",
                "To schedule something, ask the Assistant, e.g. \"every morning at 7, summarize anything urgent in my inbox\". Review it under Workers (/agents) > Scheduled tasks, where you can Turn off or Turn on.",
                "To be told when an email arrives, ask the Assistant, e.g. \"watch my email for the inspector's reply and text me\". Review it under Workers > Message watches; \"Cancel watch\" stops it.",
                "Ongoing jobs with their own instructions belong in Workers (/agents); fixed email rules you write yourself belong in Email Rules (/rules).")),

        new("business", "Business workspace & CRM", "fa-briefcase", true, 19,
            "Connect one work mailbox to your company's Lanverel CRM to search its records, answer its agents' requests, see what's due, log emails and notes, and open business setup, review and lead research from the Business workspace.",
            ["business workspace", "business", "crm", "company crm", "work account", "connect crm", "crm hub",
             "waiting on you", "decisions", "due and upcoming", "crm today", "log to crm", "crm note", "crm ticket",
             "open in crm", "governed business actions", "review business work", "autonomous", "pause",
             "leads", "prospects", "prospect research", "sales", "follow-up", "signed-in links", "compute pool"],
            Steps(
                "To connect: open the mailbox's edit page from Settings > Accounts & Connections (/settings/connections). Set Account boundary to Work and save.",
                "In the Lanverel CRM connection panel, enter the CRM URL, CRM email and CRM password, then click \"Connect with my CRM login\". The password is used once and then discarded.",
                "If the CRM account signs in with Google only, open \"Advanced — paste an API key instead\" and paste a key from a CRM admin.",
                "Open CRM (/crm) to use Quick search, answer requests under \"Waiting on you\", and see \"Due and upcoming\".",
                "On a work email, use the AI actions menu or right-click > CRM for Log to CRM, Create CRM ticket, Add CRM note or Open in CRM.",
                "Open Business workspace (/business), click \"Check connection\", then choose \"Set up the business\", \"Review business work\", \"Research and manage leads\", \"Sales, delivery and customer outcomes\" or \"Follow-up and replies\". Each opens in the CRM.",
                "Business actions start in Review, where you approve each exact action. Autonomous follows the same accounts and limits, and Pause stops new actions. The connection needs \"Use this work connection for governed business actions\" turned on and allowed by a CRM admin.")),
    ];

    /// <summary>The index, listing every term the topics cover.</summary>
    public static readonly IReadOnlyList<HelpIndexEntry> IndexEntries =
    [
        new("Today", "today"),
        new("Important now", "today"),
        new("Essentials", "today"),
        new("All panels", "today"),
        new("Daily briefing", "today"),
        new("Needs you", "today"),
        new("Review and answer", "today"),
        new("Up next", "today"),
        new("CRM today", "today"),
        new("Ask your sources", "today"),
        new("Latest from your people", "today"),
        new("Your agents", "today"),
        new("Learning about you", "today"),
        new("Top reads", "today"),
        new("Deals", "today"),
        new("Useful mail first", "today"),
        new("Customize Today", "today"),
        new("Reset layout", "today"),
        new("Add a card", "today"),
        new("Panel library", "today"),
        new("Panel editor", "today"),
        new("Generated panel", "today"),
        new("Vibe card", "today"),
        new("Expand and collapse", "today"),
        new("Help window", "today"),
        new("F1 hotkey", "today"),
        new("Command palette", "today"),
        new("Refresh", "today"),
        new("Inbox", "inbox"),
        new("Inbox tabs", "inbox"),
        new("New Mail Review", "inbox"),
        new("Unread", "inbox"),
        new("Inboxes", "inbox"),
        new("VIPs", "inbox"),
        new("Flagged", "inbox"),
        new("Team Mail", "inbox"),
        new("Snoozed", "inbox"),
        new("Junk", "inbox"),
        new("System Inbox", "inbox"),
        new("All Accounts", "inbox"),
        new("Common Folders", "inbox"),
        new("How mail gets sorted", "inbox"),
        new("Smart Mailboxes", "inbox"),
        new("Teach this sender", "inbox"),
        new("Mark as junk", "inbox"),
        new("Undo", "inbox"),
        new("Moving messages", "inbox"),
        new("Get Mail", "inbox"),
        new("More menu", "inbox"),
        new("Sort and group", "inbox"),
        new("List density", "inbox"),
        new("Deep search", "inbox"),
        new("Save search", "inbox"),
        new("Mark as VIP", "inbox"),
        new("Attention profile", "inbox"),
        new("Why this appeared", "inbox"),
        new("Follow up if no reply", "inbox"),
        new("Compose", "inbox"),
        new("Send later", "inbox"),
        new("Drafts", "inbox"),
        new("Outbox", "inbox"),
        new("Templates", "inbox"),
        new("Email Rules", "inbox"),
        new("Inbox Behavior", "inbox"),
        new("Spam Review", "inbox"),
        new("Vacation Responder", "inbox"),
        new("Keyboard shortcuts", "inbox"),
        new("Reply", "inbox"),
        new("Contacts", "contacts"),
        new("Possible duplicates", "contacts"),
        new("Merge contacts", "contacts"),
        new("Identifiers", "contacts"),
        new("Sender policy", "contacts"),
        new("Blocked senders", "contacts"),
        new("Block domain", "contacts"),
        new("Your contact card", "contacts"),
        new("Calendar", "calendar"),
        new("Calendar Accounts", "calendar"),
        new("Create event", "calendar"),
        new("Schedule view", "calendar"),
        new("Mini month", "calendar"),
        new("My calendars", "calendar"),
        new("CalDAV", "calendar"),
        new("Re-authorize", "calendar"),
        new("Alert", "calendar"),
        new("Tasks", "tasks"),
        new("Add a task", "tasks"),
        new("Create task(s)", "tasks"),
        new("Due date event", "tasks"),
        new("Find hidden tasks", "tasks"),
        new("Make my plan", "tasks"),
        new("Overdue", "tasks"),
        new("Human task", "tasks"),
        new("Approvals", "tasks"),
        new("Search", "search"),
        new("Smart Search", "search"),
        new("Semantic Search", "search"),
        new("Keyword Search", "search"),
        new("Match Badge", "search"),
        new("Document Results", "search"),
        new("Select All", "search"),
        new("Block Sender", "search"),
        new("Ask the Agent", "search"),
        new("Agent Scope", "search"),
        new("Source Link", "search"),
        new("Assistant", "ai"),
        new("Sources", "ai"),
        new("Citations", "ai"),
        new("Source-grounded", "ai"),
        new("Choose Model", "ai"),
        new("AI Details", "ai"),
        new("Pin as Default", "ai"),
        new("Conversation History", "ai"),
        new("Attach Files", "ai"),
        new("Viewing Chip", "ai"),
        new("Permission Requests", "ai"),
        new("Approve Once", "ai"),
        new("Always Allow", "ai"),
        new("Queue and Steer", "ai"),
        new("Working Context", "ai"),
        new("Missions", "ai"),
        new("Work CRM Chip", "ai"),
        new("Add account", "channels"),
        new("Fast Setup", "channels"),
        new("Edit account", "channels"),
        new("Accounts & Connections", "channels"),
        new("Messaging Channels", "channels"),
        new("Telegram", "channels"),
        new("Slack", "channels"),
        new("Discord", "channels"),
        new("WhatsApp", "channels"),
        new("Apple Messages", "channels"),
        new("Mobile App", "channels"),
        new("Android Phone Texts", "channels"),
        new("Share Accounts", "channels"),
        new("Background Catch-Up", "channels"),
        new("Web Accounts in Chrome", "channels"),
        new("Guided Setup", "channels"),
        new("AI & Models", "models"),
        new("AI Connections", "models"),
        new("Get AI Working", "models"),
        new("Subscriptions", "models"),
        new("Model Scout", "models"),
        new("What Matters Most", "models"),
        new("Automatic Selection", "models"),
        new("Mail AI Cost & Privacy", "models"),
        new("Spend Guard", "models"),
        new("LLM Call History", "models"),
        new("Model Pricing", "models"),
        new("Routing Profile", "models"),
        new("AI Provider Status", "models"),
        new("LLM Needs Attention", "models"),
        new("ChatGPT & Dot", "models"),
        new("Microsoft Copilot", "models"),
        new("Model Overrides", "models"),
        new("Routing Decisions", "models"),
        new("A/B Testing", "models"),
        new("Embedding Model", "models"),
        new("Image Analysis", "models"),
        new("Email Processing", "models"),
        new("Pipeline Inspector", "models"),
        new("Share LLM Keys", "models"),
        new("Knowledge", "knowledge"),
        new("Knowledge Map", "knowledge"),
        new("Knowledge Graph", "knowledge"),
        new("Context Pack", "knowledge"),
        new("Knowledge Health", "knowledge"),
        new("Rebuild Graph", "knowledge"),
        new("Knowledge Markdown Studio", "knowledge"),
        new("Markdown Export", "knowledge"),
        new("What It Knows", "knowledge"),
        new("Sender Patterns", "knowledge"),
        new("Library", "knowledge"),
        new("Artifacts", "knowledge"),
        new("Artifact Versions", "knowledge"),
        new("Vibes", "vibes"),
        new("Build app", "vibes"),
        new("Ask Vibes", "vibes"),
        new("Edit with AI", "vibes"),
        new("Library & sharing", "vibes"),
        new("Ready-made apps", "vibes"),
        new("Install a vibe", "vibes"),
        new("Vibe file", "vibes"),
        new("Export package", "vibes"),
        new("Add to Today", "vibes"),
        new("Inside (Vibes)", "vibes"),
        new("Manage (Vibes)", "vibes"),
        new("App agents", "vibes"),
        new("Import CSV", "vibes"),
        new("Workers", "agents"),
        new("Agent Library", "agents"),
        new("AI Memory Keeper", "agents"),
        new("Worker Activity", "agents"),
        new("Worker Requests", "agents"),
        new("Needs attention", "agents"),
        new("Operating manual", "agents"),
        new("Learned revisions", "agents"),
        new("Pipeline tracker", "agents"),
        new("Export worker", "agents"),
        new("Import worker", "agents"),
        new("Connect this device", "agents"),
        new("Agent device tools", "agents"),
        new("Provision mailbox", "agents"),
        new("System agents", "agents"),
        new("Promo Agent", "agents"),
        new("Message Review Agent", "agents"),
        new("Playbooks", "agents"),
        new("Capability drafts", "agents"),
        new("MCP Connectors", "agents"),
        new("Tool Inventory", "agents"),
        new("Agent Profiles", "agents"),
        new("Employee Roles", "agents"),
        new("Product Brief", "agents"),
        new("Agent Mind", "agents"),
        new("Failure Reviews", "agents"),
        new("Settings", "profiles"),
        new("Gear Menu", "profiles"),
        new("Show Advanced", "profiles"),
        new("Privacy & Data", "profiles"),
        new("Help & Health", "profiles"),
        new("Profiles", "profiles"),
        new("Clone Profile", "profiles"),
        new("Export Full Profile", "profiles"),
        new("Import Profile Zip", "profiles"),
        new("Settings Bundle", "profiles"),
        new("Storage Cleanup", "profiles"),
        new("Cloud-Sync Protection", "profiles"),
        new("Devices & Sync", "profiles"),
        new("Pair As Peer", "profiles"),
        new("Peer Access", "profiles"),
        new("Limited Access", "profiles"),
        new("Unpair", "profiles"),
        new("Peer Chat", "profiles"),
        new("Sync Status", "profiles"),
        new("Firewall", "profiles"),
        new("Appearance", "profiles"),
        new("Skin", "profiles"),
        new("Menu Layout", "profiles"),
        new("Demo Tour", "profiles"),
        new("Data At Rest", "profiles"),
        new("Credential Catalog", "profiles"),
        new("Crash & Bug Reporting", "profiles"),
        new("Send Bug Report", "profiles"),
        new("Voice Settings", "profiles"),
        new("Backups", "profiles"),
        new("Restore", "profiles"),
        new("Database Management", "profiles"),
        new("Updates", "profiles"),
        new("Capability Health", "profiles"),
        new("System Health", "profiles"),
        new("Debug Log", "profiles"),
        new("Mail & Sync Diagnostics", "profiles"),
        new("Matters", "research"),
        new("Start a Matter", "research"),
        new("Add to Matter", "research"),
        new("Matter Chat", "research"),
        new("Ask this Matter", "research"),
        new("Story", "research"),
        new("Suggested", "research"),
        new("Evidence", "research"),
        new("Collection Rules", "research"),
        new("Brief", "research"),
        new("Keep Copies", "research"),
        new("Evidence Packet", "research"),
        new("Your Account", "research"),
        new("Data Hub", "context"),
        new("Notes", "context"),
        new("About Me", "context"),
        new("Assistant Instructions", "context"),
        new("Passwords & Secrets", "context"),
        new("Secrets Note", "context"),
        new("Smart Note", "context"),
        new("Table Note", "context"),
        new("Imported Sources", "context"),
        new("ChatGPT Data Export", "context"),
        new("Automatic File Refresh", "context"),
        new("AI Memory Snapshots", "context"),
        new("Information Collector", "context"),
        new("Export Your Data", "context"),
        new("Meeting Capture", "intelligence"),
        new("Meeting Notes", "intelligence"),
        new("Meeting Detected", "intelligence"),
        new("Phone Pairing", "intelligence"),
        new("Mobile Captures", "intelligence"),
        new("Live SMS Bridge", "intelligence"),
        new("Notification Intelligence", "intelligence"),
        new("Signals", "intelligence"),
        new("Learned Rules", "intelligence"),
        new("Guidance Rules", "intelligence"),
        new("Filing Rules", "intelligence"),
        new("Corrections", "intelligence"),
        new("Files & folders", "files"),
        new("Folder access", "files"),
        new("Documents", "files"),
        new("Google Drive & Docs", "files"),
        new("OneDrive", "files"),
        new("Automations", "automations"),
        new("Promote to server", "automations"),
        new("Scheduled tasks", "automations"),
        new("Message watches", "automations"),
        new("Background processes", "automations"),
        new("Business Workspace", "business"),
        new("CRM", "business"),
        new("CRM Hub", "business"),
        new("Lanverel CRM Connection", "business"),
        new("Account Boundary", "business"),
        new("Quick Search", "business"),
        new("Waiting On You", "business"),
        new("Due And Upcoming", "business"),
        new("Log To CRM", "business"),
        new("Create CRM Ticket", "business"),
        new("Add CRM Note", "business"),
        new("Open In CRM", "business"),
        new("Signed-In Links", "business"),
        new("Governed Business Actions", "business"),
        new("Review Business Work", "business"),
        new("Research And Manage Leads", "business"),
        new("Compute Pool", "business"),
    ];

    /// <summary>A topic for a help slug, falling back to the first topic.</summary>
    public static HelpTopic ResolveTopic(string? slug)
    {
        if (!string.IsNullOrWhiteSpace(slug))
        {
            // Leading and trailing slashes are removed and the case is folded, so "/Inbox/" finds
            // "inbox". Whitespace is not trimmed, so " inbox" falls through to the first topic.
            // This relies on every slug in Topics being written in lower case.
            var wanted = slug.Trim('/').ToLowerInvariant();
            var match = Topics.FirstOrDefault(t => t.Slug == wanted);
            if (match is not null) return match;
        }
        // Null, blank and unknown slugs all land on the first entry of Topics, the "today" topic.
        // The method therefore never returns null. It depends on Topics never being empty.
        return Topics[0];
    }

    /// <summary>The help slug for the page a window is on, from its route path.</summary>
    public static string MapRouteToHelpSlug(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "today";
        // The query string and the fragment are cut off before the segments are read. Worked
        // example: "/Inbox/123?id=4#top" becomes "inbox/123", so the section is "inbox" and the
        // sub is "123". Surrounding whitespace is not trimmed, so " inbox" does not match any arm
        // and maps to "today".
        var normalized = path.Split(['?', '#'])[0].Trim('/').ToLowerInvariant();
        // A path such as "/" or "?x=1" leaves nothing after trimming. It is treated like a missing
        // path and goes to the landing topic.
        if (normalized.Length == 0) return "today";
        var segments = normalized.Split('/');
        var section = segments[0];
        // The sub-segment is only consulted for "team" and "settings". Any deeper segments are
        // ignored.
        var sub = segments.Length > 1 ? segments[1] : "";

        // The arms are tried from top to bottom, so the guarded "team" arm has to stay above the
        // plain "team" arm. Otherwise "/team/mail" would go to "agents" instead of "inbox". Every
        // slug returned here should match a slug in Topics. If one doesn't, ResolveTopic quietly
        // falls back to the first topic and no error is raised.
        return section switch
        {
            "today" or "help" => "today",
            "inbox" or "rules" or "unread" or "outbox" or "templates" or "inbox-behavior"
                or "spam-review" or "vacation-responder" or "message" => "inbox",
            "team" when sub == "mail" => "inbox",
            "team" => "agents",
            "contacts" or "me" => "contacts",
            "calendar" or "calendar-settings" => "calendar",
            "tasks" => "tasks",
            "search" or "sources" => "search",
            "ai" => "ai",
            "setup" or "android-sms" or "accounts" or "channels" or "imessage" or "backfill"
                or "channel-settings" or "fast-setup" => "channels",
            "llm-setup" or "ai-status" or "spend-guard" or "model-scout" or "pipeline-inspector"
                or "mail-ai-processing" or "ab-tests" or "llm-keys" or "model-preferences"
                or "routing-decisions" or "llm-call-history" or "email-processing"
                or "model-pricing" or "routing-profile" or "embedding-model"
                or "image-analysis-settings" => "models",
            "knowledge" or "artifacts" or "knowledge-export" or "attention-model" => "knowledge",
            "documents" or "file-access" => "files",
            "matters" => "research",
            "notes" or "data-hub" or "context-sources" => "context",
            "meetings" or "learning" or "mobile-captures" or "notification-intelligence" => "intelligence",
            "vibes" => "vibes",
            "automations" => "automations",
            "business" or "crm" => "business",
            "agents" or "employee-setup" or "employee-roles" or "agent-profiles" or "tool-inventory"
                or "mcp-connectors" or "workers" or "agent-mind" or "agent-history" or "product-brief"
                or "skill-manager" or "failure-reviews" or "system-inbox" => "agents",
            "settings" => sub switch
            {
                "chatgpt" or "copilot" => "models",
                "connections" => "channels",
                "me" => "contacts",
                _ => "profiles",
            },
            "status" or "peer-chat" or "demo-tour" or "ui-diagnostics" or "sync-status"
                or "operational-health" or "credential-catalog" or "database" or "profiles"
                or "debuglog" or "appearance" or "encryption" or "pair-as-peer" or "firewall-fix"
                or "data-at-rest" or "improvements" or "improvement-backlog" => "profiles",
            _ => "today",
        };
    }

    /// <summary>Ranks topics for a free-text query, best match first.</summary>
    public static IReadOnlyList<HelpSearchResult> Search(string? query)
    {
        // A null, empty or whitespace-only query returns an empty list before any scoring is done.
        if (string.IsNullOrWhiteSpace(query)) return Array.Empty<HelpSearchResult>();
        var phrase = query.Trim();
        var results = new List<HelpSearchResult>();

        foreach (var topic in Topics)
        {
            var score = 0;
            var matched = new List<string>();

            // The title carries the most weight (100). This is why a query that names a topic
            // usually puts that topic first. The summary adds 30.
            if (topic.Title.Contains(phrase, StringComparison.OrdinalIgnoreCase)) score += 100;
            if (topic.Summary.Contains(phrase, StringComparison.OrdinalIgnoreCase)) score += 30;

            foreach (var keyword in topic.Keywords)
            {
                if (!keyword.Contains(phrase, StringComparison.OrdinalIgnoreCase)) continue;
                // The whole trimmed query is matched as one substring and is never split into
                // words. So "junk mail" does not match the keyword "junk". An exact keyword scores
                // 50 and a keyword that only contains the query scores 20. Every matching keyword
                // adds to the score, so a topic with many related keywords can outrank a topic
                // whose title matches.
                score += keyword.Equals(phrase, StringComparison.OrdinalIgnoreCase) ? 50 : 20;
                matched.Add(keyword);
            }

            foreach (var entry in IndexEntries)
            {
                // Index entries are tied to topics only by slug. An entry whose slug matches no
                // topic is never searched. The loop walks the whole index once for each topic.
                if (entry.Slug != topic.Slug) continue;
                if (!entry.Term.Contains(phrase, StringComparison.OrdinalIgnoreCase)) continue;
                score += 25;
                matched.Add(entry.Term);
            }

            // Topics with no match at all are left out, so a query that matches nothing returns an
            // empty list, not every topic.
            if (score > 0)
                results.Add(new HelpSearchResult(topic, score, matched.Distinct().Take(4).ToArray()));
        }

        // Equal scores are ordered by chapter, so the topic earlier in the table of contents comes
        // first. Worked example: the query "junk" gives Inbox 100 (keyword "junk" exact 50, plus
        // index entries "Junk" and "Mark as junk" at 25 each). It gives Search 50 (keyword "junk"
        // exact only). So Inbox ranks above Search.
        return results.OrderByDescending(r => r.Score).ThenBy(r => r.Topic.Chapter).ToArray();
    }

    /// <summary>
    /// Steps are stored as one newline-separated string. A step that itself contained "\n" would be
    /// read back as two separate steps.
    /// </summary>
    private static string Steps(params string[] lines) => string.Join("\n", lines);

    /// <summary>One topic of the built-in help.</summary>
    public sealed record HelpTopic(
        string Slug,
        string Title,
        string Icon,
        bool Available,
        int Chapter,
        string Summary,
        string[] Keywords,
        string? Instructions = null);

    /// <summary>One index entry: a term and the topic that explains it.</summary>
    public sealed record HelpIndexEntry(string Term, string Slug, string? Anchor = null);

    /// <summary>One ranked search result.</summary>
    public sealed record HelpSearchResult(HelpTopic Topic, int Score, string[] MatchedTerms);
}
