#!/usr/bin/env python3
# Sample helper: replies with the words of the message's "text" and their count.
import json, sys

words = json.load(sys.stdin).get("text", "").split()
print(json.dumps({"words": words, "count": len(words), "log": "words.py counted %d words" % len(words)}))
