#!/usr/bin/env bash
# Installs what the stand-ins and the tests need on Debian: PostgreSQL (for the SQL Server stand-in) and libgdiplus (System.Drawing).
set -e
missing=""
command -v pg_ctlcluster >/dev/null || missing="$missing postgresql"
[ -e /usr/lib/libgdiplus.so ] || ls /usr/lib/*/libgdiplus.so* >/dev/null 2>&1 || missing="$missing libgdiplus"
if [ -n "$missing" ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
