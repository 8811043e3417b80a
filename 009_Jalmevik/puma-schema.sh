#!/usr/bin/env bash
# Prints the schema of the store database `puma`: the PUMA edition of ExData_Function
# (DBTableList("PUMA") and each object's TBCreateSQL, in that order, each once), from the built
# bin/Jalmevik.dll. MariaDB needs lower_case_table_names=1 and utf8mb4 for it.
# Usage: 009_Jalmevik/puma-schema.sh | mariadb ... puma
set -euo pipefail
bin="$(cd "$(dirname "$0")/../bin" && pwd)"
cd "$bin"
csharp -r:"$bin/Jalmevik.dll" -e '
var ex = new Jalmevik.Forest.ExData_Function("PUMA");
var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
foreach (var t in ex.DBTableList("PUMA")) {
	if (!seen.Add(t)) continue;
	var sql = (ex.TBCreateSQL(t) ?? "").Trim();
	if (sql.Length > 0) System.Console.Write(sql + (sql.EndsWith(";") ? "" : ";") + "\n\n");
}'
