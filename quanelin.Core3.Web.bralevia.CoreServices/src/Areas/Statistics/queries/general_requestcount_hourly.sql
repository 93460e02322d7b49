SELECT QUANTIZE(time, 3600) AS hour, COUNT(*) AS requestcount
INTO %outfilepath%
FROM %logfilepath%
WHERE cs-uri-stem IS NOT NULL %whereclause%
GROUP BY hour
ORDER BY hour
