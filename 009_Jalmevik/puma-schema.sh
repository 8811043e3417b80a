#!/usr/bin/env bash
# Prints the schema of the store database `puma`: the PUMA edition of ExData_Function
# (DBTableList("PUMA") and each object's TBCreateSQL, in that order, each once), from the built
# bin/Jalmevik.dll. MariaDB needs lower_case_table_names=1 and utf8mb4 for it.
# Usage: 009_Jalmevik/puma-schema.sh [table ...] | mariadb ... puma (the tables named are added,
# e.g. the card server's account_wkq supply_fath supply_chi for a head office)
set -euo pipefail
bin="$(cd "$(dirname "$0")/../bin" && pwd)"
cd "$bin"
extra="$*"
csharp -r:"$bin/Jalmevik.dll" -e '
var ex = new Jalmevik.Forest.ExData_Function("PUMA");
var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
foreach (var t in ex.DBTableList("PUMA").Concat("'"$extra"'".Split(new[] { (char)32 }, System.StringSplitOptions.RemoveEmptyEntries))) {
	if (!seen.Add(t)) continue;
	var sql = (ex.TBCreateSQL(t) ?? "").Trim();
	if (sql.Length > 0) System.Console.Write(sql + (sql.EndsWith(";") ? "" : ";") + "\n\n");
}'
