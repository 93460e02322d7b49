SELECT QUANTIZE(TO_TIMESTAMP(date, time), 3600) AS hour,
    EXTRACT_TOKEN(cs-uri-stem, 2, '/') AS Appname,
    EXTRACT_TOKEN(EXTRACT_TOKEN(cs-uri-stem, 4, '/'), 0, '.') AS Mapresname,
    COUNT(*) AS requestcount
INTO %outfilepath%
FROM %logfilepath%
WHERE TO_LOWERCASE(EXTRACT_TOKEN(cs-uri-stem, 1, '/')) = 'applications'
    AND TO_LOWERCASE(EXTRACT_TOKEN(cs-uri-stem, 3, '/')) = 'mapresources'
    AND EXTRACT_TOKEN(cs-uri-stem, 4, '/') <> '' %whereclause%
GROUP BY hour, Appname, Mapresname
ORDER BY hour
