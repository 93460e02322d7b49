# Test helper: runs the map server stand-in (same arguments) with id queries that answer the id 99 too,
# as if its feature had been deleted between the id query and the feature batches.
import os
import sys

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), '..', '..', 'stubs', 'MapServer'))
import mapserver

stand_in_query = mapserver.query_json


def query_json(layer_id, p):
    result = stand_in_query(layer_id, p)
    if result.get('objectIds'):
        result['objectIds'].insert(1, 99)
    return result


mapserver.query_json = query_json
mapserver.main()
