# Stand-in for the client (console.pyw): records that it was started, with its arguments and folder.
import json, os, sys
with open(os.path.join(os.getcwd(), 'client-started.log'), 'a', encoding='utf-8') as log:
    log.write(json.dumps({'argv': sys.argv, 'cwd': os.getcwd()}) + '\n')
