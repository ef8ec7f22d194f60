#!/usr/bin/env python3
"""Writes the README's list of what stays out of the build, from build/out/*.props, grouped by reason."""
import collections, glob, os, re
root = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
ENTRY = re.compile(r'<OutOfBuild Include="\$\(PartsRoot\)([^"]+)"\s*/>\s*(?:<!--\s*(.*?)\s*-->)?')
groups = collections.defaultdict(list)
for f in sorted(glob.glob(os.path.join(root, 'build', 'out', '*.props'))):
    for line in open(f, encoding='utf-8'):
        m = ENTRY.search(line)
        if m:
            why = m.group(2) or ''
            key = 'does not compile yet' if why.startswith('does not compile yet') else why.split(';')[0]
            groups[key].append((m.group(1), why))
out = ['<!-- out-of-build list: made by build/outlist.py from build/out/*.props -->', '']
for key in sorted(groups, key=lambda k: (k == 'does not compile yet', k)):
    items = groups[key]
    out.append('### %s (%d files)' % (key, len(items)))
    out.append('')
    for path, why in items:
        rest = why[len(key):].lstrip(':; ') if why.startswith(key) else why
        out.append('- `%s`%s' % (path, ': ' + rest if rest else ''))
    out.append('')
readme = os.path.join(root, 'README.md')
text = open(readme, encoding='utf-8').read()
head = text.split('<!-- out-of-build list')[0]
open(readme, 'w', encoding='utf-8').write(head + '\n'.join(out))
