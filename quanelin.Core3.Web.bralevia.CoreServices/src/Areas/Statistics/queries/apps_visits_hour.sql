SELECT QUANTIZE(TO_TIMESTAMP(date, time), 3600) AS hour,
    EXTRACT_TOKEN(EXTRACT_TOKEN(cs-uri-stem, 2, '/'), 0, '.') AS Appname,
    COUNT(*) AS Visits
INTO %outfilepath%
FROM %logfilepath%
WHERE TO_LOWERCASE(EXTRACT_TOKEN(cs-uri-stem, 1, '/')) = 'applications'
    AND EXTRACT_TOKEN(cs-uri-stem, 2, '/') <> ''
    AND EXTRACT_TOKEN(cs-uri-stem, 3, '/') IS NULL %whereclause%
GROUP BY hour, Appname
ORDER BY hour
